namespace Melvezo
{
    /// <summary>
    /// One shared instance per type, made on first use.
    /// </summary>
    public class Singleton<T> where T : new()
    {
        public static T Single
        {
            get { return Holder.Instance; }
        }

        private static class Holder
        {
            internal static readonly T Instance = new T();
        }
    }
}
