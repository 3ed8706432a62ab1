using System;

namespace Alnotor.Core
{
    /// <summary>
    /// Singleton. Экземпляр создаётся при первом обращении к Instance
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class SingletonBase<T>
        where T : class
    {
        static readonly Lazy<T> _instance = new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true));

        public static T Instance => _instance.Value;
    }
}
