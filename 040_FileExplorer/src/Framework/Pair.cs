namespace FileExplorer.Framework
{
    /// <summary>
    /// Two values kept together.
    /// </summary>
    class Pair<T, U>
    {
        public T First { get; set; }
        public U Second { get; set; }

        public Pair()
        {
        }
    }
}
