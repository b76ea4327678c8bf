namespace DynoClientECU
{
    #region Program class
    //###########################################################
    static class Program
	{ 
		/// <summary>
		/// The main entry point for the service application.
		/// </summary>
		static void Main(string[] args)
		{
			EcuClientService service = new EcuClientService();
            // DoMain comes from DynoService and decides how the process runs from the given
            // arguments.
            service.DoMain(args);
		}
	}
	#endregion
}
