namespace Alnotor.Core
{
    /// <summary>
    /// Настройки приложения
    /// </summary>
    public interface IConfigBase
    {
    }
}
