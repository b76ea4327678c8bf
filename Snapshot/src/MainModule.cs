/*
 * Runs one job in Word from command-line switches. SnapshotMain takes the status form and calls
 * DoMain, which parses the arguments, checks them and starts Word through late binding. DoMain
 * then opens or creates the target document, processes, prints or only saves it, and shows it. The
 * parsed settings sit in static fields that DoMain and the helpers read, and the Word instance is
 * shared through SnapGlobals.WordApp. Any exception ends in SnapshotMain, which logs it to
 * Snapshot.Log, shows a message box and closes the form; a failed read or write also keeps a copy
 * of the snapshot file in a Debug Log folder.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using MSWORD = Microsoft.Office.Interop.Word;

namespace Snapshot
{
	internal static class MainModule
	{
		private enum FileMode
		{
			None = 0,
			Create = 1,
			Open = 2
		}

		private enum Action
		{
			None = 0,
			Process = 1,
			Print = 2
		}

		private enum DisplayMode
		{
			None = 0,
			Maximised = 1,
			Minimised = 2,
			Normal = 3,
			Hidden = 4
		}

		private const string VERSION_STRING = "Ver 2.0.0.0 - 12/06/2013";

		/// <summary>
		/// With no switches the defaults apply: open the document, show it in a normal window and
		/// run no action, so the document is only opened, saved and shown.
		/// </summary>
		private static MainModule.DisplayMode DisplayCommand = MainModule.DisplayMode.Normal;

		private static MainModule.FileMode FileCommand = MainModule.FileMode.Open;

		private static MainModule.Action SnapCommand = MainModule.Action.None;

		/// <summary>
		/// Stays null until DoMain puts Snapshot.Log beside the snapshot or document file, so Log
		/// calls made before that write nothing.
		/// </summary>
		private static string LogFile = null;

		private static string LogPath;

		private static string DocumentFile = null;

		private static string TemplateFile = null;

		private static string SnapshotFile = null;

		private static bool DebugFlag = false;

		private static bool WaitFlag = false;

		/// <summary>
		/// Set by /CLOSE or /WAIT; when it is true, DoMain quits Word at the end of a successful
		/// run.
		/// </summary>
		public static bool CloseFlag = false;

		/// <summary>
		/// Assigned by SnapshotMain; SetStatus, SetInfo, CloseMain and MinimiseMain all call
		/// through it, so they need SnapshotMain to have run first.
		/// </summary>
		private static MainForm main;

		private static long GetTickCount()
		{
			return Environment.TickCount;
		}

		private static ReadOnlyCollection<string> CommandLineArgs
		{
			get
			{
				string[] args = Environment.GetCommandLineArgs();
				// Drops the first element, the program path: with three raw arguments, result has
				// two slots, filled from index 1. Math.Max keeps the length at zero if the array
				// is empty.
				string[] result = new string[Math.Max(args.Length - 1, 0)];
				Array.Copy(args, args.Length - result.Length, result, 0, result.Length);
				return new ReadOnlyCollection<string>(result);
			}
		}

		public static void SetStatus(string message, string info = "")
		{
			main.SetStatus(message);
			main.SetDetail(info);
		}

		public static void SetInfo(string message)
		{
			main.SetDetail(message);
		}

		public static void CloseMain()
		{
			main.CloseMain();
		}

		public static void MinimiseMain()
		{
			main.MinimiseMain();
		}

		public static void SnapshotMain(object form)
		{
			try
			{
				// The form comes in as an object and is cast here; a non-MainForm argument throws
				// before DoMain runs, and the finally block then calls CloseMain with main still
				// unset.
				main = (MainForm)form;
				MainModule.DoMain();
			}
			catch (ThreadAbortException abortException)
			{
				ProjectData.SetProjectError(abortException);
				ProjectData.ClearProjectError();
			}
			catch (Exception exception)
			{
				ProjectData.SetProjectError(exception);
				// An abort can also arrive wrapped as the inner exception of another exception, so
				// it is treated as a cancel too: Word is made visible and left running.
				if (exception.InnerException != null && (object)exception.InnerException is ThreadAbortException)
				{
					MainModule.Log("Cancelled");
					Interaction.MsgBox("Process Cancelled", MsgBoxStyle.Exclamation, null);
					try
					{
						NewLateBinding.LateSet(SnapGlobals.WordApp, null, "Visible", new object[]
					    {
					        true
					    }, null, null);
					}
					catch (Exception visibleException)
					{
						ProjectData.SetProjectError(visibleException);
						ProjectData.ClearProjectError();
					}
				}
				else
				{
					MainModule.Log(exception.Message);
					Interaction.MsgBox(exception.Message, MsgBoxStyle.Exclamation, null);
					try
					{
						// For any other error, Word is made visible and then quit, and the shared
						// reference is cleared; failures during this cleanup are ignored so the
						// original message still reaches the user.
						NewLateBinding.LateSet(SnapGlobals.WordApp, null, "Visible", new object[]
					    {
					        true
					    }, null, null);
						NewLateBinding.LateCall(SnapGlobals.WordApp, null, "quit", new object[0], null, null,
						                        null, true);
						SnapGlobals.WordApp = null;
					}
					catch (Exception quitException)
					{
						ProjectData.SetProjectError(quitException);
						ProjectData.ClearProjectError();
					}
				}
				ProjectData.ClearProjectError();
			}
			finally
			{
				// A cancel's abort is raised again at the end of its catch, so the form is
				// closed here.
				MainModule.CloseMain();
			}
		}

		public static void DoMain()
		{
			long readTicks = 0;
			long processTicks = 0;
			SnapConstants.LineDefinition[] lineDefinitions = null;
			object document = null;
			bool readOnly = false;

			if (CommandLineArgs.Count == 0)
			{
				Interaction.MsgBox("Snaphot : No Commands Given");
				return;
			}
			MainModule.ParseCommandLine();

			if (DebugFlag)
			{
				Interaction.MsgBox(VERSION_STRING);
				int index = 1;
				foreach (string parameter in CommandLineArgs)
				{
					Interaction.MsgBox("Parameter(" + Conversion.Str(index) + ") = '" + parameter + "'");
					index = checked(index + 1);
				}
			}

			if (SnapshotFile != null)
			{
				// The log goes beside the snapshot file when one was given, else beside the
				// document; with neither, LogFile stays null and nothing is logged.
				LogFile = Path.Combine(Path.GetDirectoryName(SnapshotFile), "Snapshot.Log");
			}
			else if (DocumentFile != null)
			{
				LogFile = Path.Combine(Path.GetDirectoryName(DocumentFile), "Snapshot.Log");
			}

			if (FileCommand == MainModule.FileMode.None)
			{
				throw new SnapConstants.CommandException("No file mode specified");
			}

			if (DocumentFile == null)
			{
				throw new SnapConstants.CommandException("No document specified");
			}

			// Waiting polls Word for the document to close, which a hidden document gives the user
			// no way to do.
			if (WaitFlag & DisplayCommand == MainModule.DisplayMode.Hidden)
			{
				throw new SnapConstants.CommandException("Cannot set hide and wait together");
			}

			long startTickCount = MainModule.GetTickCount();

			MainModule.SetStatus("Starting Word");
			// Word must be running before IsReadOnlyDoc, which looks through and opens documents
			// in this instance.
			SnapGlobals.WordApp = RuntimeHelpers.GetObjectValue(Interaction.CreateObject("Word.Application"));

			if (!DebugFlag)
			{
				NewLateBinding.LateSet(SnapGlobals.WordApp, null, "Visible", new object[] { false }, null, null);
			}

			readOnly = MainModule.IsReadOnlyDoc(DocumentFile);
			// Only printing may go ahead on a read-only document; the save step further down is
			// then skipped for it.
			if (MainModule.SnapCommand != MainModule.Action.Print)
			{
				if (readOnly)
				{
					throw new SnapConstants.CommandException("Document is Read Only");
				}
			}

			if (MainModule.SnapCommand == MainModule.Action.Process)
			{
				if (SnapshotFile == null)
				{
					throw new SnapConstants.CommandException("No snapshot file specified");
				}
				if (!File.Exists(SnapshotFile))
				{
					throw new SnapConstants.CommandException("Snapshot file '" + SnapshotFile + "' not found");
				}

				long readStart = MainModule.GetTickCount();
				try
				{
					MainModule.SetStatus("Reading Snap file", SnapshotFile);
					// The lines must be read before BuildTableSpecs, which works on the parsed
					// definitions.
					lineDefinitions = SnapImportText.ReadSnapFile(SnapshotFile);
					SnapTableSpecs.BuildTableSpecs(lineDefinitions);
				}
				catch (Exception ex)
				{
					MainModule.SaveIntermediateFile(SnapshotFile, "Read Failed");
					MainModule.SetStatus("Text import failed", ex.Message);
					throw new Exception("Text import failed. " + ex.Message, ex);
				}
				readTicks = checked(MainModule.GetTickCount() - readStart);
			}

			if (MainModule.FileCommand == MainModule.FileMode.Open)
			{
				MainModule.SetStatus("Opening Document", DocumentFile);
				object documents = NewLateBinding.LateGet(SnapGlobals.WordApp, null, "Documents", new object[0], null, null, null);
				// Visible is passed by name as the first array element and the path as the second;
				// the path is read back only if the late-bound call marks it as copied back.
				object[] arguments = new object[] { false, DocumentFile };
				bool[] copyBack = new bool[] { false, true };
				object opened = NewLateBinding.LateGet(documents, null, "Open", arguments, new string[] { "Visible" }, null, copyBack);
				if (copyBack[1])
				{
					DocumentFile = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(arguments[1]), typeof(string));
				}
				document = RuntimeHelpers.GetObjectValue(opened);
			}
			else if (MainModule.FileCommand == MainModule.FileMode.Create)
			{
				if (string.IsNullOrEmpty(TemplateFile))
				{
					MainModule.SetStatus("Creating document", "");
					object documents = NewLateBinding.LateGet(SnapGlobals.WordApp, null, "Documents", new object[0], null, null, null);
					// With no template, a blank document is added.
					document = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(documents, null, "Add", new object[] { false }, new string[] { "Visible" }, null, null));
				}
				else
				{
					MainModule.SetStatus("Creating document", string.Format("Template '{0}'", TemplateFile));
					object documents = NewLateBinding.LateGet(SnapGlobals.WordApp, null, "Documents", new object[0], null, null, null);
					object[] arguments = new object[] { false, TemplateFile };
					bool[] copyBack = new bool[] { false, true };
					object added = NewLateBinding.LateGet(documents, null, "Add", arguments, new string[] { "Visible" }, null, copyBack);
					if (copyBack[1])
					{
						TemplateFile = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(arguments[1]), typeof(string));
					}
					document = RuntimeHelpers.GetObjectValue(added);
				}
			}

			if (!readOnly)
			{
				MainModule.SetStatus("Saving document", DocumentFile);
				object[] arguments = new object[] { DocumentFile };
				bool[] copyBack = new bool[] { true };
				// Saving under DocumentFile right after opening or creating fixes the output path
				// before any processing, so a new document exists on disk even if the write step
				// fails.
				NewLateBinding.LateCall(document, null, "SaveAs", arguments, null, null, copyBack, true);
				if (copyBack[0])
				{
					DocumentFile = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(arguments[0]), typeof(string));
				}
			}

			MainModule.SetStatus("Processing document ");
			// The timer restarts here, so processTicks covers only the process or print step and
			// not starting Word or opening the document.
			startTickCount = MainModule.GetTickCount();

			if (MainModule.SnapCommand == MainModule.Action.Process)
			{
				SnapWrite.WriteError writeError;
				try
				{
					writeError = SnapWrite.WriteLines(RuntimeHelpers.GetObjectValue(document), lineDefinitions);
					object[] arguments = new object[] { DocumentFile };
					bool[] copyBack = new bool[] { true };
					NewLateBinding.LateCall(document, null, "SaveAs", arguments, null, null, copyBack, true);
					if (copyBack[0])
					{
						DocumentFile = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(arguments[0]), typeof(string));
					}
				}
				catch (Exception ex)
				{
					MainModule.SaveIntermediateFile(SnapshotFile, "Write Failed");
					MainModule.SetStatus("Write process failed", ex.Message);
					throw new Exception("Write process failed. " + ex.Message, ex);
				}

				// WriteLines errors that did not throw are only logged: the saved document is kept
				// and the run carries on.
				if (writeError != SnapWrite.WriteError.None)
				{
					string[] messages = SnapWrite.GetErrorMessages(writeError);
					foreach (string item in messages)
					{
						MainModule.Log(item);
					}
					MainModule.SaveIntermediateFile(SnapshotFile, "Write Errors");
				}
			}
			else if (MainModule.SnapCommand == MainModule.Action.Print)
			{
				NewLateBinding.LateCall(document, null, "PrintOut", new object[0], null, null, null, true);
			}

			processTicks = checked(MainModule.GetTickCount() - startTickCount);

			if (DebugFlag && MainModule.SnapCommand == MainModule.Action.Process)
			{
				double readSeconds = readTicks / 1000d;
				double processSeconds = processTicks / 1000d;
				// Ticks are milliseconds, so 2350 read ticks show as "2.35".
				Interaction.MsgBox(string.Format("Read took {0:F2}, Process took {1:F2} seconds", readSeconds, processSeconds), MsgBoxStyle.Exclamation);
			}

			if (MainModule.DisplayCommand != MainModule.DisplayMode.Hidden)
			{
				MainModule.SetStatus("Showing document ");
				// Word is minimised first and then set to the requested state, and a Normal
				// display falls to the default branch.
				NewLateBinding.LateSet(SnapGlobals.WordApp, null, "WindowState", new object[] { MSWORD.WdWindowState.wdWindowStateMinimize }, null, null);

				switch (MainModule.DisplayCommand)
				{
					case MainModule.DisplayMode.Maximised:
						NewLateBinding.LateSet(SnapGlobals.WordApp, null, "WindowState", new object[] { MSWORD.WdWindowState.wdWindowStateMaximize }, null, null);
						break;
					case MainModule.DisplayMode.Minimised:
						NewLateBinding.LateSet(SnapGlobals.WordApp, null, "WindowState", new object[] { MSWORD.WdWindowState.wdWindowStateMinimize }, null, null);
						break;
					default:
						NewLateBinding.LateSet(SnapGlobals.WordApp, null, "WindowState", new object[] { MSWORD.WdWindowState.wdWindowStateNormal }, null, null);
						break;
				}

				NewLateBinding.LateSet(SnapGlobals.WordApp, null, "Visible", new object[] { true }, null, null);

				// Each of these show steps has its own try, so a failure only updates the status
				// text and the remaining steps still run.
				try
				{
					NewLateBinding.LateCall(SnapGlobals.WordApp, null, "Activate", new object[0], null, null, null, true);
				}
				catch (Exception exception)
				{
					MainModule.SetStatus("Word activate failed", exception.Message);
				}

				try
				{
					NewLateBinding.LateCall(document, null, "Activate", new object[0], null, null, null, true);
				}
				catch (Exception exception)
				{
					MainModule.SetStatus("Document activate failed", exception.Message);
				}

				try
				{
					NewLateBinding.LateSet(SnapGlobals.WordApp, null, "PrintPreview", new object[] { true }, null, null);
				}
				catch (Exception exception)
				{
					MainModule.SetStatus("WordApp PrintPreview failed", exception.Message);
				}

				try
				{
					NewLateBinding.LateSet(SnapGlobals.WordApp, null, "PrintPreview", new object[] { false }, null, null);
				}
				catch (Exception exception)
				{
					MainModule.SetStatus("WordApp PrintPreview failed", exception.Message);
				}
			}

			if (WaitFlag)
			{
				MainModule.SetStatus("Waiting for close");
				MainModule.MinimiseMain();
				// Blocks this thread until the document is no longer open in Word.
				MainModule.WaitForClose(RuntimeHelpers.GetObjectValue(document));
			}

			if (CloseFlag)
			{
				MainModule.SetStatus("Closing Word");
				try
				{
					NewLateBinding.LateCall(SnapGlobals.WordApp, null, "quit", new object[0], null, null, null, true);
					SnapGlobals.WordApp = null;
				}
				catch (Exception)
				{
				}
			}
		}

		public static void ParseCommandLine()
		{
			// Arguments are upper-cased before matching, so switches are case-insensitive; empty
			// arguments are skipped.
			foreach (string item in CommandLineArgs)
			{
				if (item.Length == 0)
				{
					continue;
				}

				string str = item.ToUpper();
				if (str[0] == '/')
				{
					string strB = str.Substring(1);
					if (Operators.CompareString(strB, "DEBUG", false) == 0)
					{
						DebugFlag = true;
					}
					else if (Operators.CompareString(strB, "WAIT", false) == 0)
					{
						WaitFlag = true;
						// /WAIT implies /CLOSE, so Word is quit once the user closes the document.
						CloseFlag = true;
					}
					else if (Operators.CompareString(strB, "CLOSE", false) == 0)
					{
						CloseFlag = true;
					}
					else if (Operators.CompareString(strB, "MAXIMISED", false) == 0)
					{
						DisplayCommand = MainModule.DisplayMode.Maximised;
					}
					else if (Operators.CompareString(strB, "MINIMISED", false) == 0)
					{
						DisplayCommand = MainModule.DisplayMode.Minimised;
					}
					else if (Operators.CompareString(strB, "HIDE", false) == 0)
					{
						DisplayCommand = MainModule.DisplayMode.Hidden;
					}
					else if (Operators.CompareString(strB, "CREATE", false) == 0)
					{
						FileCommand = MainModule.FileMode.Create;
					}
					else if (Operators.CompareString(strB, "OPEN", false) == 0)
					{
						FileCommand = MainModule.FileMode.Open;
					}
					else if (Operators.CompareString(strB, "PRINT", false) == 0)
					{
						SnapCommand = MainModule.Action.Print;
					}
					else if (str.StartsWith("/PROCESS"))
					{
						SnapCommand = MainModule.Action.Process;
						SnapshotFile = item.Substring(9);
					}
					else
					{
						throw new SnapConstants.CommandException("Unknown Command :'" + item + "'");
					}
				}
				else if (DocumentFile == null)
				{
					// Arguments without a slash are positional: the first is the document, the
					// second the template, and a third is rejected.
					DocumentFile = item;
				}
				else if (TemplateFile == null)
				{
					TemplateFile = item;
				}
				else
				{
					throw new SnapConstants.CommandException("Unexpected parameter :'" + item + "'");
				}
			}
		}

		public static void WaitForClose(object document)
		{
			// The document's name is captured once, so each poll can look it up by name among
			// Word's open documents.
			string str = Conversions.ToString(NewLateBinding.LateGet(document, null, "Name", new object[0], null, null, null));
			// Open until a poll finds otherwise, so a busy first poll is retried.
			bool isOpen = true;

			do
			{
				try
				{
					isOpen = MainModule.IsOpenDoc(str);
				}
				catch (COMException exception)
				{
					// RPC_E_SERVERCALL_RETRYLATER: Word is busy, so try again
					if (exception.ErrorCode != -2147417846)
					{
						break;
					}
				}
				catch (Exception exception)
				{
					if (DebugFlag)
					{
						Interaction.MsgBox("DEBUG - Closing due to exception :" + exception.Message);
					}
					break;
				}

				// Joining the current thread with a timeout waits 100 ms between polls.
				if (Thread.CurrentThread.Join(100))
				{
					break;
				}
			}
			while (isOpen);
		}

		public static bool IsOpenDoc(string docName)
		{
			// Walks Word's Documents collection and stops at the first whose Name equals docName
			// with a case-sensitive comparison.
			object documents = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(SnapGlobals.WordApp, null, "Documents", new object[0], null, null, null));
			bool found = false;

			foreach (object doc in (IEnumerable)documents)
			{
				if (Operators.ConditionalCompareObjectEqual(NewLateBinding.LateGet(doc, null, "Name", new object[0], null, null, null), docName, false))
				{
					found = true;
					break;
				}
			}

			if (!found & DebugFlag)
			{
				Interaction.MsgBox("DYNO document closed.");
			}

			return found;
		}

		public static bool IsReadOnlyDoc(string docFile)
		{
			bool flag = false;

			// A missing file counts as writable, so a new document can be created and saved at
			// that path.
			if (File.Exists(docFile))
			{
				string docname = Path.GetFileNameWithoutExtension(docFile);
				// The name passed here has no extension, so it only matches an open document whose
				// Name has none either.
				if (MainModule.IsOpenDoc(docname))
				{
					return true;
				}

				try
				{
					object documents = NewLateBinding.LateGet(SnapGlobals.WordApp, null, "Documents", new object[0], null, null, null);
					object[] arguments = new object[] { false, docFile };
					bool[] copyBack = new bool[] { false, true };
					// The file is opened hidden just to read its ReadOnly property and is closed
					// again; the real open happens later in DoMain.
					object opened = NewLateBinding.LateGet(documents, null, "Open", arguments, new string[] { "Visible" }, null, copyBack);
					if (copyBack[1])
					{
						docFile = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(arguments[1]), typeof(string));
					}
					object x = RuntimeHelpers.GetObjectValue(opened);

					flag = Conversions.ToBoolean(NewLateBinding.LateGet(x, null, "ReadOnly", new object[0], null, null, null));
					NewLateBinding.LateCall(x, null, "close", new object[0], null, null, null, true);
				}
				catch (Exception)
				{
					// Any failure while opening or reading the file counts as read-only, which
					// stops every action except printing.
					flag = true;
				}
			}

			return flag;
		}

		public static void Log(string message)
		{
			try
			{
				if (LogFile != null)
				{
					// The folder is created when missing, and AppendText creates the file on first
					// use.
					if (!File.Exists(LogFile))
					{
						string directoryName = Path.GetDirectoryName(LogFile);
						if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName))
						{
							Directory.CreateDirectory(directoryName);
						}
					}

					using (StreamWriter writer = File.AppendText(LogFile))
					{
						// Each entry is one line: a time and date in "HH:mm:ss dd/MM/yyyy" form,
						// then the message.
						writer.WriteLine("{0:HH:mm:ss dd/MM/yyyy} {1}", DateTime.Now, message);
						writer.Flush();
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Copies a file into a "Debug Log" folder beside it, or into a relative "Debug Log" when
		/// the path has no folder; the name holds a timestamp, the reason and the original name.
		/// Also sets LogPath.
		/// </summary>
		public static void SaveIntermediateFile(string originalFile, string reason)
		{
			LogPath = Path.GetDirectoryName(originalFile);
			if (string.IsNullOrEmpty(LogPath))
			{
				LogPath = "Debug Log";
			}
			else
			{
				LogPath += @"\Debug Log";
			}

			if (!Directory.Exists(LogPath))
			{
				Directory.CreateDirectory(LogPath);
			}

			string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(originalFile);
			string str2 = string.Format("{0}//{1:yyMMdd HHmmss}- {2} -{3}", LogPath, DateTime.Now, reason, fileNameWithoutExtension);
			string str3 = string.Format("{0}{1}", str2, Path.GetExtension(originalFile));
			int num = 0;

			// If the name is taken, " Copy 1", " Copy 2" and so on are added before the extension
			// until a free one is found, so File.Copy never has to overwrite.
			while (File.Exists(str3))
			{
				num = checked(num + 1);
				str3 = string.Format("{0} Copy {1}{2}", str2, num, Path.GetExtension(originalFile));
			}

			File.Copy(originalFile, str3, false);
		}
	}
}
