namespace ic4
{
    public static class Library
    {
        /// <summary>
        /// Must be called before any other function of the library.
        /// </summary>
        public static void Init()
        {
            if (!NativeInterface.InitLibrary())
            {
                IC4Exception.ThrowLastError();
            }
        }
    }
}
