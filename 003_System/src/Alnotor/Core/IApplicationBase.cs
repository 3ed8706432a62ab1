namespace Alnotor.Core
{
    /// <summary>
    /// Приложение
    /// </summary>
    public interface IApplicationBase
    {
        string AppName { get; }
    }
}
