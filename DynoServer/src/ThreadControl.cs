using System.Threading;


namespace DynoServer
{
	/// <summary>/// 
	/// ThreadControl is the management of a single thread.  It starts up the thread, performs 
	/// monitoring and logging functions, and terminates the thread.
	/// This class should be inherited for an object whose thread is managed.
	/// </summary>	
	/// -----------------------------------------------------------------
	///      

	internal class ThreadControl
	{		
		/// <summary>
		/// Lifecycle state of one thread; setting Start is what actually creates and launches the
		/// thread.
		/// </summary>
		public enum THREAD_STATUS						// thread sttatus flage. 
		{
			Stopped				= 0,				//	thread is stopped (or hasn't been started)
			Start				= 1,				//	thread should start
			Running				= 2,				//	thread is running
			RequestToTerminated	= 3,				//	thread should end
			Terminated			= 4,				//	thread has ended properly
		};	//	enum THREAD_STATUS

		public delegate void threadDelegate();		//	delegate function for starting thread
		
		//	globals
		private		Thread				threadHandle;
		private		threadDelegate		threadFunction;
		private volatile THREAD_STATUS	threadStatus;
		private			string			threadName;
		private object					lockHandle;

		public ThreadControl( string threadName, threadDelegate threadFunction)

			// Constructor.
		{
			this.threadName				= threadName;
			this.threadStatus			= THREAD_STATUS.Stopped;
			this.threadHandle			= null;
			this.threadFunction			= threadFunction;
			this.lockHandle				= new object();
		}


		public override string ToString()
		{
			return this.threadName;
		}

		/// <summary>
		/// The lock guards only the read and write of the field; the switch in the setter runs
		/// outside it on the value stored at that moment.
		/// </summary>
		public 
			THREAD_STATUS ThreadStatus
		{
			get
			{
				THREAD_STATUS localThreadStatus;

				lock (lockHandle)
				{
					localThreadStatus = this.threadStatus;
				}

				return localThreadStatus; 
			}

			set
			{
				lock (lockHandle)
				{
					this.threadStatus = value;
				}
				switch (this.threadStatus)
				{
					// Each Start creates a new thread, so setting Start twice runs the delegate
					// twice at the same time.
					case THREAD_STATUS.Start:
						try
						{
							this.threadHandle = new System.Threading.Thread(new ThreadStart(this.threadFunction));
							this.threadHandle.Start();
							DynoServer.logger.TYPE_Thread(this.threadName + ",thread has started.");
						}
						catch
						{
							DynoServer.logger.TYPE_Thread(this.threadName + ",thread failed to start.");
						}
						break;
					case THREAD_STATUS.Stopped:
						DynoServer.logger.TYPE_Thread(this.threadName + ",thread has stopped.");
						break;

					case THREAD_STATUS.Running:
						break;
						
					case THREAD_STATUS.RequestToTerminated:
						DynoServer.logger.TYPE_Thread(this.threadName + ",thread has been requested to terminate.");
						// Pauses the caller for 50 ms after a stop request; the worker is not
						// joined and may still be running afterwards.
						System.Threading.Thread.Sleep(50);
						break;

					case THREAD_STATUS.Terminated:
						DynoServer.logger.TYPE_Thread(this.threadName + ",thread has terminated.");
						break;
				}
			}


		}

	}	//	CLASS ThreadControl
} //	Namespace DynoServer
