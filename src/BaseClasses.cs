/*
 * Keeps one instance per type T, created by Activator.CreateInstance with nonPublic set to true so
 * private constructors work; every Instance read returns it.
 */
using System;

namespace PeldaLin.IEDP.BaseClasses
{
    /// <summary>
    /// 每个类型只有一个实例，私有构造函数也可用
    /// </summary>
    public static class Singleton<T> where T : class
    {
        private static readonly T instance = (T)Activator.CreateInstance(typeof(T), true);

        public static T Instance
        {
            get
            {
                return instance;
            }
        }
    }
}
