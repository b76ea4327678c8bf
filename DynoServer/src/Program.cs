namespace DynoServer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the service application.
        /// </summary>
        static void Main(string[] args)
        {
            new DynoService().DoMain(args);
        }
    }
}
