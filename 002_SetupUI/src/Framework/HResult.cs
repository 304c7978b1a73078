namespace SetupUI.Framework
{
    public static class HResult
    {
        /// <summary>
        /// A status succeeds when it is not negative.
        /// </summary>
        public static bool Succeeded(int status)
        {
            return status >= 0;
        }
    }
}
