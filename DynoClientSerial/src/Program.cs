/*
 * Entry point that builds the SerialDynoClient service and passes it the command-line arguments
 * through DoMain.
 */
using MiriTor.Utilities;


namespace DynoClientSerial
{
    class Program
    {
        static void Main(string[] args)
        {
            SerialDynoClient dynoC= new SerialDynoClient();
            
            dynoC.DoMain(args);
        }
    }
}
