/*
 * Entry point: builds the OBDII client service and passes the command-line arguments to its
 * DoMain.
 */
using MiriTor.Service;

namespace DynoClientOBDII
{
   static class Program
   {
      static void Main(string[] args)
      {
         Obd2ClientService service = new Obd2ClientService();

         service.DoMain(args);
      }
   }
}
