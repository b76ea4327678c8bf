/*
 * Forms the user-interface side of the Dyno link: MessageHandler receives each completed command
 * response (an sUserProcessInfo), routes it by response type to update labels, output boxes and
 * calibration grids, and hands failures to HandleErrorCondition. Worker code can report back
 * through the Set* helpers, which marshal control changes onto the form's thread with Invoke.
 * Shared flags tie the handler to tmrMain_Tick: response and error paths set stop, terminate,
 * firmware-check and console-mode flags, and the timer later acts on them. The timer stops live
 * modes, runs the host version check, closes the app or reconnects the Dyno. Button handlers check
 * console mode and then pass text commands to startDownLoadDispatcher or ProcessUserFunctionType.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
//************************************************************************************************************
// Main form for Dyno Configurator
//************************************************************************************************************

namespace DynoConfigurator
{
   	public partial class frmMain : System.Windows.Forms.Form
	{

		/// <summary>
		/// Entry point for every finished command response. It does nothing once the form is
		/// closing. Most error branches call HandleErrorCondition, re-enable the form and return
		/// early, so code after each error block only runs on ERR_NONE. objArrayData carries the
		/// payload, and its layout depends on the response type.
		/// </summary>
		public void MessageHandler(sUserProcessInfo objMsg)
		{
			string strvalue = "";

			if (bFrmClosing) { return; }

			// Any successful response re-enables the whole form before the per-type handling runs.
			if (objMsg.eResponseCode == FtErrReponses.ERR_NONE) { SetControlEnabled(this,true); }
		
			UserResponses Response = objMsg.eUserUpdateType;
			switch (Response)
			{
				case UserResponses.RESP_START:
				if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				   {
					   // A failed START still closes the splash form, so a connection failure does
					   // not leave it on screen.
					   HandleErrorCondition(ref objMsg);
					   objLogger.LogToFileNew("Got START Error");
					   if (frmDynoLogoClose != null)
					   {
						   objLogger.LogToFileNew("START : Closing Dyno Logo");
						   SetFormClose();
					   }
					   SetControlEnabled(this,true);
					   return;
				   }

				   // Indicate to Firmware Upgrade function that we have received the FT Host version number
				   strlblFtVersionNo = objMsg.objArrayData[0].ToString();
				   // Index 0 holds the FT host version and index 1 the Dyno version. The host
				   // version is also kept in strlblFtVersionNo for the version check in
				   // tmrMain_Tick.
				   SetControlText(lblFtVersionNo, objMsg.objArrayData[0].ToString());
				   SetControlText(lblDynoVersionNo,objMsg.objArrayData[1].ToString());

				   if (objMsg.eResponseCode == FtErrReponses.ERR_NONE) {SetControlText(lblCurrentPortStatus,"Ready");}
				   else { SetControlText(lblCurrentPortStatus, "** Offline **"); }

				   // tmrMain_Tick picks this flag up on a later tick and compares the host version
				   // against the required minimum.
				   bFirmwareUpgrade = true;

                   objLogger.LogToFileNew("Got START Response");
				   // The splash form is closed only while frmDynoLogoClose is set.
				   // CloseFrmDynoLogo clears it, so later responses skip this step.
				   if (frmDynoLogoClose != null)
                   {
					     objLogger.LogToFileNew("START : Closing Dyno Logo");
                         SetFormClose();
                   }

			    break;
				
				case UserResponses.RESP_ALLVERSIONNO:
				   if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				   {
					   HandleErrorCondition(ref objMsg);
					   SetControlEnabled(this,true);
					   return;
				   }
                   
				   strlblFtVersionNo = objMsg.objArrayData[0].ToString();
				   SetControlText(lblFtVersionNo,objMsg.objArrayData[0].ToString());
				   SetControlText(lblDynoVersionNo,objMsg.objArrayData[1].ToString());

				   if (objMsg.eResponseCode == FtErrReponses.ERR_NONE) {SetControlText(lblCurrentPortStatus,"Ready");}
				   else { SetControlText(lblCurrentPortStatus,"** Offline **");}
				break;

				case UserResponses.RESP_EXIT_CONSOLE:
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				  {
					   HandleErrorCondition(ref objMsg);
					   SetControlEnabled(this,true);
					   return; 
				  }
				break;

				case UserResponses.RESP_DIR:
				  {
					   if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
					   {
						   HandleErrorCondition(ref objMsg);
						   SetControlEnabled(this,true);
						   return; 
					   }

					   string strvalue1 = "";
					   // The directory listing is read from a temporary file, not from
					   // objArrayData.
					   GetDataFromTempFile(ref strvalue1);
					   WriteToTextOutput(ref strvalue1);
					   SetControlEnabled(this,true);
				   }
				 break;

				case UserResponses.RESP_CONNECT:
				case UserResponses.RESP_CD:
				  {
					  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
					  {
						   HandleErrorCondition(ref objMsg);
	                       if (frmDynoLogoClose != null)
	                       {
							   objLogger.LogToFileNew("START : Closing Dyno Logo");
	                           SetFormClose();
	                       }
						   SetControlEnabled(this,true);
						   return; 
					  }
					   // The first payload item is the command's reply text. After it is shown,
					   // the port status goes to Ready and any splash form is closed.
					   strvalue = objMsg.objArrayData[0].ToString();
					   WriteToTextOutput(ref strvalue);

                       if (frmDynoLogoClose != null)
                       {
						   objLogger.LogToFileNew("START : Closing Dyno Logo");
                           SetFormClose();
                       }
                       SetControlText(lblCurrentPortStatus, "Ready");

					   SetControlEnabled(this,true);
				  }
				  break;

				case UserResponses.RESP_RUN_COMMAND:
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				  {
					   HandleErrorCondition(ref objMsg);
					   SetControlEnabled(this,true);
					   return; 
				  }
					strvalue = "<*** Run Command Executed. Require Check for End Result ***>";
					WriteToTextOutput(ref strvalue);
					SetControlEnabled(this,true);
				  break;

				case UserResponses.RESP_FILE_EDIT :
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				  {
					   HandleErrorCondition(ref objMsg);
					   SetControlEnabled(this,true);
					   return; 
				  }
				  SetControlEnabled(this,true);
				break;

				case UserResponses.RESP_FILE_VIEW :
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				  {
					  HandleErrorCondition(ref objMsg);
					  SetControlEnabled(this,true);
					  return; 
				  }
				  SetControlEnabled(this,true);
				break;

				case UserResponses.RESP_PARTIALCOMMAND:
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				  {
					   HandleErrorCondition(ref objMsg);
					   SetControlEnabled(this,true);
					   return; 
				  }
				break;
					
				case UserResponses.RESP_FILE_DELETE:
				case UserResponses.RESP_FILE_RENAME:
					string tempstr = "";

				   if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				   {
					  HandleErrorCondition(ref objMsg);
					   SetControlEnabled(this,true);
					   return; 
				   }
				   strvalue = "";
				   // The output is the first payload item followed by whatever GetDataFromTempFile
				   // reads back.
				   strvalue = objMsg.objArrayData[0].ToString();
				   GetDataFromTempFile(ref tempstr);
				   strvalue += tempstr;
			       WriteToTextOutput(ref strvalue);
				   SetControlEnabled(this,true);
				break;

				case UserResponses.RESP_RAWINPUTSTART:
				case UserResponses.RESP_CALIBRATEINPUTSTART:
					if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
					{ 

						// A failed start sets the stop flag for the mode named by eFunctNo.
						// tmrMain_Tick clears that flag and calls the matching stop handler.
						if (objMsg.eFunctNo == WinConsoleFunctions.FUNCTION_RAWINPUT)
						  bStopRawMode = true;
						
						if (objMsg.eFunctNo == WinConsoleFunctions.FUNCTION_CUSTOMERDATAVIEW)
						  bStopCustCaliMode = true;

                        if (objMsg.eFunctNo == WinConsoleFunctions.FUNCTION_CALIBRATE_COMMAND)
                          bStopCaliMode = true;

						// Waits 100 ms after setting the stop flag and before the modal error
						// dialog is shown.
						Thread.Sleep(100); 

 					    HandleErrorCondition(ref objMsg); 
						SetControlEnabled(this,true);
					    return; 
					}
				    // Line counts are reset here and filled in again by the matching CONTROL
				    // response.
				    nDigitalLines = 0; 
				    nAnalogLines = 0;
			    break;

				case UserResponses.RESP_RAWINPUTCONTROL:
				   if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				   { 
					    bStopRawMode = true;
					    Thread.Sleep(100); 
 					    HandleErrorCondition(ref objMsg);
						SetControlEnabled(this,true);
    					return; 
				   }

				   // Index 0 is the analog line count and index 1 the digital line count.
				   // Convert.ToInt32 throws if either value is not numeric. UpdateRawData uses
				   // these counts to split later data responses.
				   nDigitalLines = System.Convert.ToInt32(objMsg.objArrayData[1]);
				   nAnalogLines = System.Convert.ToInt32(objMsg.objArrayData[0]);
				   SetupFromMessageHandlerDisplay(nAnalogLines,nDigitalLines);
				   SetControlEnabled(this,true);
			    break;

				case UserResponses.RESP_CALIBRATEINPUTCONTROL:
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE)
				  { 
					  if (objMsg.eFunctNo == WinConsoleFunctions.FUNCTION_CALIBRATE_COMMAND)
					    bStopCaliMode = true;

					  if (objMsg.eFunctNo == WinConsoleFunctions.FUNCTION_CUSTOMERDATAVIEW)
					   bStopCustCaliMode = true;

					  Thread.Sleep(100); 
 					  HandleErrorCondition(ref objMsg);
					  SetControlEnabled(this,true);
					  return; 
				  }
				  nDigitalLines = System.Convert.ToInt32(objMsg.objArrayData[1]);
				  nAnalogLines = System.Convert.ToInt32(objMsg.objArrayData[0]);
				  SetControlEnabled(this,true);
				break;

				case UserResponses.RESP_RAWINPUTDATA:
				    if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
					{ 
					  bStopRawMode = true;
					  Thread.Sleep(100); 
 					  HandleErrorCondition(ref objMsg);
					  SetControlEnabled(this,true);
				      return; 
					}
					// Need to update the display depending on the analog input and digital input count
					string resultstr = objMsg.objArrayData[0].ToString();
					// The result string is taken from index 0 and then removed from the list the
					// message carries, so any remaining items shift down by one.
					objMsg.objArrayData.RemoveAt(0);
					UpdateRawData(resultstr, nAnalogLines, nDigitalLines);
				break;

				case UserResponses.RESP_CALIBRATEINPUTDATA:
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				  {
				    if (objMsg.eFunctNo == WinConsoleFunctions.FUNCTION_CALIBRATE_COMMAND)
  					  bStopCaliMode = true;

  					if (objMsg.eFunctNo == WinConsoleFunctions.FUNCTION_CUSTOMERDATAVIEW)
   					  bStopCustCaliMode = true;

					  Thread.Sleep(100); 
 					  HandleErrorCondition(ref objMsg);
					  SetControlEnabled(this,true);
					  return; 
				   }
				  	string strnull = ""; 
				    // Reuses resultstr, which was declared in the RAWINPUTDATA case. A variable
				    // declared in one case stays in scope for the whole switch block, but it has
				    // to be assigned before it is read.
				    resultstr = objMsg.objArrayData[0].ToString();
				    objMsg.objArrayData.RemoveAt(0); 

				   // The same data update feeds the calibration grids or the customer calibration
				   // grids. Which one depends on the function that started the stream.
				   if (objMsg.eFunctNo == WinConsoleFunctions.FUNCTION_CALIBRATE_COMMAND)
				   {
					 objCali.UpdateAnalogDigitalDataDisplay(ref resultstr, ref strnull, nAnalogLines, nDigitalLines);
     		         UpdateAnalogGridDisplay(dataGridCalAnalog, false, true);
					 UpdateDigitalGridDisplay(dataGridCalDigital, false);
				   }

				   if (objMsg.eFunctNo == WinConsoleFunctions.FUNCTION_CUSTOMERDATAVIEW)
				   {
					 objCali.UpdateAnalogDigitalDataDisplay(ref resultstr, ref strnull, nAnalogLines, nDigitalLines);
					 UpdateAnalogGridDisplay(dataGridCustCalAnalog, false, true);
					 UpdateDigitalGridDisplay(dataGridCustCalDigital, false);
				   }

				break;

				case UserResponses.RESP_RAWINPUTCOMPLETE:
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				  {
					  HandleErrorCondition(ref objMsg);
					  SetControlEnabled(this,true);
					  return; 
				  }
				  SetControlEnabled(this,true);
				 break;

				case UserResponses.RESP_CALIBRATEINPUTCOMPLETE:
                  // The analog grid is redrawn before the error check, so it runs on both failure
                  // and success.
                  UpdateAnalogGridDisplay(dataGridCalAnalog, false, false);
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				  { 
					  HandleErrorCondition(ref objMsg);
					  SetControlEnabled(this,true);
					  return; 
				  }
				  SetControlEnabled(this,true);
				break;

				case UserResponses.RESP_SYNC_REMOTE:
				   if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				   { 
					   HandleErrorCondition(ref objMsg);
					   SetControlEnabled(this,true);
					   return; 
				   }
				    strvalue = objMsg.objArrayData[0].ToString();
					WriteToTextOutput(ref strvalue);
					SetControlEnabled(this,true);
				break;

				case UserResponses.RESP_SERIALNO :
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				  {
					  HandleErrorCondition(ref objMsg);
					  SetControlEnabled(this,true);
					  return; 
				  }
				   // An empty payload leaves the stored serial number unchanged.
				   if (objMsg.objArrayData.Count != 0) 
				   {
					   string strsno = "Serial Number Obtained :" + objMsg.objArrayData[0].ToString();
					   objLogger.LogToFile(ref strsno);
					   objManager.strPC104SerialNumber = objMsg.objArrayData[0].ToString();
				   }
				   SetControlEnabled(this,true);
				break;

				case UserResponses.RESP_GETCRCS:
				  {
					  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
					  {
						  HandleErrorCondition(ref objMsg);
						  SetControlEnabled(this,true);
						  // The CRC signal object is pulsed on both the error path and the success
						  // path. This wakes any thread waiting on it with Monitor.Wait, even when
						  // no CRCs arrived.
						  lock (objManager.objConfigCRCSignal)
						  {
							  Monitor.Pulse(objManager.objConfigCRCSignal);
						  }
						  return;
					  }

					  if (objMsg.objArrayData.Count != 0)
					  {
						 char[] delimiterChars = { ',' };
						 string strre = objMsg.objArrayData[0].ToString();
						 // Splits a comma-separated list into integers by position. For example,
						 // "12,34,56" sets nRemoteCRCFileNumbers[0]=12, [1]=34, [2]=56. The array
						 // must have at least as many slots as there are values, and each value
						 // must parse as an integer.
						 string[] words = strre.Split(delimiterChars);
						 for (int i = 0; i < words.Length; i++ )
						 {
						    objManager.nRemoteCRCFileNumbers[i] = System.Convert.ToInt32(words[i]);
						 }
					  }
					  lock (objManager.objConfigCRCSignal)
					  {
						  Monitor.Pulse(objManager.objConfigCRCSignal);
					  }
				  }
				break;


				case UserResponses.RESP_NONE:
				break;
				case UserResponses.RESP_TEST: 
				break;

					
				default :
				  // Response types not listed above get only the shared error handling and then
				  // re-enable the form.
				  if (objMsg.eResponseCode != FtErrReponses.ERR_NONE) 
				  { 
					  HandleErrorCondition(ref objMsg);
					  SetControlEnabled(this,true);
					  return; 
				  }
				  SetControlEnabled(this,true); 
				break;
				}
				
			return;
		}

		
		/// <summary>
		/// Maps a response type to the command caption shown in the communications error dialog.
		/// The raw-input and calibration phases share one caption each, and unlisted types get
		/// "Command Failure".
		/// </summary>
		private string SetCommandMessage(ref sUserProcessInfo objMsg)
		{
			string strCommand = "";
			UserResponses Response = objMsg.eUserUpdateType;
			switch (Response)
			{
				case UserResponses.RESP_CALIBRATEINPUTSTART:
				case UserResponses.RESP_CALIBRATEINPUTCONTROL:
				case UserResponses.RESP_CALIBRATEINPUTDATA:
				case UserResponses.RESP_CALIBRATEINPUTCOMPLETE:
                     strCommand = "Calibration Command Failure."; break;

			    case UserResponses.RESP_RAWINPUTSTART:
				case UserResponses.RESP_RAWINPUTCONTROL:
				case UserResponses.RESP_RAWINPUTDATA:
				case UserResponses.RESP_RAWINPUTCOMPLETE:
					strCommand = "Raw Data Command Failure."; break;

				case UserResponses.RESP_RUN_COMMAND:
					strCommand = "Run Command Failure"; break;

				case UserResponses.RESP_PUTFILE:
				   strCommand = "Put File Command Failure"; break;
				
				case UserResponses.RESP_PUTZIPFILE:
				   strCommand = "Put Zip File Command Failure"; break;

				case UserResponses.RESP_PUT_CONFIGFILESONLY:
				   strCommand = "Put configuration Files Command Failure"; break;

				case UserResponses.RESP_GET_FULLBACKUP:
				   strCommand = "Get Full Backup Command Failure"; break;

				case UserResponses.RESP_GET_LOGFILESONLY:
				   strCommand = "Get Log File Only Command Failure"; break;

				case UserResponses.RESP_SYNC_REMOTE:
				   strCommand = "Sync Command Failure"; break;

				case UserResponses.RESP_DYNOVERSION:
				   strCommand = "Dyno Version Command Failure"; break;

				case UserResponses.RESP_GETFILE:
				   strCommand = "Get File Command Failure"; break;

				case UserResponses.RESP_GET_CONFIGFILESONLY:
				   strCommand = "Get Configuration Files Command Failure"; break;

				case UserResponses.RESP_FILE_VIEW:
				   strCommand = "View File Command Failure"; break;

				case UserResponses.RESP_FILE_RENAME:
				   strCommand = "Rename File Command Failure"; break;

				case UserResponses.RESP_FILE_EDIT:
				   strCommand = "Edit File Command Failure"; break;

				case UserResponses.RESP_FILE_DELETE:
				   strCommand = "Delete File Command Failure"; break;

				case UserResponses.RESP_ALLVERSIONNO:
				case UserResponses.RESP_VERSION:
				   strCommand = "Version Command Failure"; break;

				case UserResponses.RESP_DIR:
				   strCommand = "Directory Command Failure"; break;

				case UserResponses.RESP_CD:
				   strCommand = "Change Directory Command Failure"; break;

				case UserResponses.RESP_CONNECT:
				   strCommand = "Connect Command Failure"; break;

				case UserResponses.RESP_START:
				   strCommand = "System Connection Failure"; break;

				default: strCommand = "Command Failure"; break;
			}
			return strCommand;
		}

		/// <summary>
		/// Returns true on every path. Connection and receive-timeout errors get the communications
		/// dialog and may start a terminate or console-mode recovery. A user interruption gets a
		/// plain error dialog. For other errors, file and directory commands append every payload
		/// line to the output box.
		/// </summary>
		private bool HandleErrorCondition(ref sUserProcessInfo objMsg)
		{
			int i;
			if ((objMsg.eResponseCode == FtErrReponses.ERR_CONNECT) || (objMsg.eResponseCode == FtErrReponses.ERR_RCVTIMEOUT))
			{
				FrmCommsErrorMsg frm = null;
				string strvalue = "";

				// If a console-mode revert is already pending, the dialog is skipped and the form
				// is only re-enabled. This stops repeated failures from stacking dialogs while the
				// timer reconnects.
				if (clsGlobalDefinitions.bPutDynoInConsoleMode) { SetControlEnabled(this,true); return true; }

				UserResponses FailedResponse = objMsg.eUserUpdateType;
				switch (FailedResponse)
				{
				    case UserResponses.RESP_RAWINPUTSTART:
				    case UserResponses.RESP_RAWINPUTCONTROL:
				    case UserResponses.RESP_RAWINPUTDATA:
				    case UserResponses.RESP_RAWINPUTCOMPLETE:
				    case UserResponses.RESP_CALIBRATEINPUTSTART:
				    case UserResponses.RESP_CALIBRATEINPUTCONTROL:
				    case UserResponses.RESP_CALIBRATEINPUTDATA:
				    case UserResponses.RESP_CALIBRATEINPUTCOMPLETE:
				        // Only the modes that are actually running get a stop request.
				        // tmrMain_Tick acts on these flags.
				        if (bRawStarted) bStopRawMode = true;
				        if (bCalibrationStarted) bStopCaliMode = true;
				        if (bCustVoltageLevelsStarted) bStopCustCaliMode = true;

					    strvalue = "Dyno has gone offline. Reverting to Console Mode. Please Wait 20 Seconds";
					    SetControlText(lblReturnData, strvalue);
					    // Pumps pending messages so the offline notice is painted before the modal
					    // dialog opens.
					    Application.DoEvents();
					    frm = new FrmCommsErrorMsg();
					break;
                   default:
					    frm = new FrmCommsErrorMsg();
					break;
				}

				// The main form stays disabled while the comms dialog is modal and is re-enabled
				// once it closes.
				SetControlEnabled(this,false);
									
				//Timeout has occurred whilst waiting for data from the Dyno .Try reverting back to the console mode.
				if (objMsg.eResponseCode == FtErrReponses.ERR_RCVTIMEOUT) { objMsg.strStatusMsg = "Timeout has occured whilst Receiving Data. Check Communication Line."; }

				frm.strErrorMsg = objMsg.strStatusMsg;
				frm.strCommandMsg = SetCommandMessage(ref objMsg);
				frm.ShowDialog();
				SetControlEnabled(this,true);
				SetFrmTopMost(this);

				switch (frm.eDiagRet)
				{
					case eCommErrorDiag.PROGRAM_ABORT: 
						// Both terminate flags are read by tmrMain_Tick, which closes the COM port
						// and the form.
						bApplicationTerminate = true;
						clsGlobalVariable.TerminateProgram = true;
					break;
					case eCommErrorDiag.PROGRAM_NONE:
					case eCommErrorDiag.PROGRAM_RETRY:
					  // Asks tmrMain_Tick to reconnect to the Dyno, and zeroes the invalid-data
					  // and buffer-exceeded counters before that attempt.
					  clsGlobalDefinitions.bPutDynoInConsoleMode = true;
					  clsGlobalDefinitions.nInValidDataCount = 0;
					  clsGlobalDefinitions.nBufferExceeded = 0;
					 break;
				}
				Application.DoEvents();
				return true;
			}
			if (objMsg.eResponseCode == FtErrReponses.ERR_USERINTERRUPTED)
			{
				FrmErrorMsg frm = new FrmErrorMsg();
				frm.strErrorMsg = objMsg.strStatusMsg;
				frm.ShowDialog();
				return true;
			
			}

			UserResponses Response = objMsg.eUserUpdateType;
			switch (Response)
				{
					case UserResponses.RESP_START:
						FtErrReponses ErrResponse = objMsg.eResponseCode;
						if (ErrResponse == FtErrReponses.ERR_NONE) {SetControlEnabled(this,true);}
					break;

					case UserResponses.RESP_CONNECT:
					case UserResponses.RESP_CD:
					case UserResponses.RESP_DIR:
					case UserResponses.RESP_RUN_COMMAND:
					case UserResponses.RESP_FILE_DELETE:
					case UserResponses.RESP_FILE_RENAME:	
					case UserResponses.RESP_FILE_VIEW:	
					
					  // Each returned payload item goes to the output box as its own line.
					  for (i=0;i<objMsg.objArrayData.Count;i++)
					  {
						FunctionAddToTxtBox(objMsg.objArrayData[i].ToString());
					  }

					break;

			
					case UserResponses.RESP_SERIALNO :
						FtErrReponses bErrResponse = objMsg.eResponseCode;
					break;

					case UserResponses.RESP_SYNC_REMOTE:break;

					case UserResponses.RESP_EXIT_CONSOLE: break;

					case UserResponses.RESP_ALLVERSIONNO: break;

					case UserResponses.RESP_VERSION : break;

					case UserResponses.RESP_FILE_EDIT : break;

					default:break;
				}
			return true;

		}


		
		/// <summary>
		/// Puts output in the first box when the General tab is current and otherwise in the second
		/// box. The other two boxes are cleared, and the third box is always blank afterwards.
		/// </summary>
		private void WriteToTextOutput(ref string strOutput)
		{
			if (strCurrentTabValue.Trim() == "tabGeneral")
			{
				SetControlText(txtBoxOutput,strOutput);
				SetControlText(txtBoxOutput2,"");
				SetControlText(txtBoxOutput3,"");
				return;
			}

			SetControlText(txtBoxOutput,"");
			SetControlText(txtBoxOutput2,strOutput);
			SetControlText(txtBoxOutput3,"");
		}


		private void btnTestCode_Click(object sender, System.EventArgs e)
		{

			string strresult = "";
            bool bReturnAfterSuccess = false;
            // Sends the "start" command. The result goes into a local variable, which is separate
            // from the bFirmwareUpgrade field set by MessageHandler.
            bool bFirmwareUpgrade = ProcessUserFunctionType("start", ref strresult, ref bReturnAfterSuccess);
			if (!bFirmwareUpgrade) {strresult =  "*** Error In Starting Serial Comms ****"; objLogger.LogToFile(ref strresult);}

			
		}

		/// <summary>
		/// Invoke runs the delegate on the thread that owns the label and blocks until it finishes,
		/// so the label text is only ever written on that thread.
		/// </summary>
		private void SetText(string text)
		{
		   if (this.lblFtVersionNo.InvokeRequired)
		   {    
              SetTextCallback d = new SetTextCallback(SetText);
			  this.Invoke(d, new object[] { text });  
		   }
		   else
		   {    
              this.lblFtVersionNo.Text = text;
		   }
        }

		/// <summary>
		/// If the caller is not on the form's thread, the property write is wrapped in a delegate
		/// and run there through the blocking Invoke. Otherwise it is set directly. The enable,
		/// visible, close and bring-to-front helpers below follow the same pattern.
		/// </summary>
		private void SetControlText(System.Windows.Forms.Control control, string strvalue)
		{
		   MethodInvoker action = null;
			
      	   if (InvokeRequired)
		   {    
               if (action == null) { action = delegate { control.Text = strvalue; }; }
			  this.Invoke(action);  
		   }
		   else
		   {    
              control.Text = strvalue;
		   }
        }

		private void SetControlEnabled(System.Windows.Forms.Control control, bool bValue)
		{
		   MethodInvoker action = null;
			
      	   if (InvokeRequired)
		   {    
               if (action == null) { action = delegate { control.Enabled = bValue; }; }
			   this.Invoke(action); 
		   }
		   else
		   {    
              control.Enabled = bValue;
		   }
        }

		private void SetControlVisible(System.Windows.Forms.Control control, bool bValue)
		{
		   MethodInvoker action = null;
			
		   if (InvokeRequired)
		   {    
               if (action == null) { action = delegate { control.Visible = bValue; }; }
			  this.Invoke(action);  
		   }
		   else
		   {    
              control.Visible = bValue;
		   }
        }

		private void SetFormClose()
		{
		  MethodInvoker action = null;
			
	      if (this.InvokeRequired)
		  {    
              if (action == null) { action = delegate { CloseFrmDynoLogo(); }; }
			  this.Invoke(action); 
		  }
		  else
		  {    
              CloseFrmDynoLogo();
		  }
		}

		private void SetFrmTopMost(Form frm)
		{
		  MethodInvoker action = null;
			
		  if (this.InvokeRequired)
		  {    
              if (action == null) { action = delegate { frm.BringToFront(); }; }
			  this.Invoke(action);
		  }
		  else
		  {    
              frm.BringToFront();
		  }
		}

		/// <summary>
		/// Nulls the field after closing, so repeated calls and the null checks in MessageHandler
		/// become no-ops.
		/// </summary>
		void CloseFrmDynoLogo()
		{
	      if (frmDynoLogoClose != null)
          {
             frmDynoLogoClose.Close();
             frmDynoLogoClose = null;
          }
        }

		private void SendTextToTextBox(string strData)
		{
			FunctionAddToTxtBox(strData);

		}
		/// <summary>
		/// Appends a CR LF terminated line to the first output box, using the form's thread when
		/// needed. nLineCounter goes back to 1 once it passes 255: a counter of 255 moves to 256
		/// and is reset to 1. The counter does not trim the text box contents.
		/// </summary>
		private void FunctionAddToTxtBox(string strdata)
		{
			int nLineLimit = 255;
			string tempData = strdata + '\r' + '\n';
			nLineCounter += 1;

			MethodInvoker action = null;

			if (InvokeRequired)
			{
				if (action == null) { action = delegate { txtBoxOutput.Text += tempData; }; }
				this.Invoke(action);
			}
			else
				txtBoxOutput.Text += tempData;

			if (nLineCounter > nLineLimit) { nLineCounter = 1;}
		}

		private void btnGetAllVersionNos_Click(object sender, System.EventArgs e)
		{
		    string strresult = "";
			// Version numbers are only requested while the Dyno is in console mode.
			if (!objManager.bConsoleMode) { DisplayErrorMsg("Dyno Application Running. Please revert to Console Mode"); return;}
			bool bReturnAfterSuccess = false;
            bool bAllVersion = ProcessUserFunctionType("allversionnos", ref strresult, ref bReturnAfterSuccess);
			if (!bAllVersion) {strresult = "*** Error Unable to Get Peripheral Version Numbers ****"; objLogger.LogToFile(ref strresult);}
		}

		/// <summary>
		/// Runs each deferred action requested by the response and error paths, in a fixed order.
		/// It stops live modes, handles termination, runs the firmware version check, clears timed
		/// messages, refreshes the grids, reconnects after an offline event and clears the status
		/// label. The timer is disabled during the long steps so another tick cannot start partway
		/// through.
		/// </summary>
		private void tmrMain_Tick(object sender, System.EventArgs e)
		{
			// Closing the form, or a pending console-mode revert while the main window is open,
			// makes every running live mode get a stop request.
			if ((bFrmClosing) || ((clsGlobalDefinitions.bPutDynoInConsoleMode) 
				&& (!bFrmClosing) && (clsGlobalDefinitions.eWinState == clsGlobalDefinitions.sWindowOpen.eMain)))
			{
				if (bRawStarted) bStopRawMode = true;
				if (bCalibrationStarted) bStopCaliMode = true;
				if (bCustVoltageLevelsStarted) bStopCustCaliMode = true;
			}
	
				
			// Each stop flag is cleared before its handler runs, so the handler is called once per
			// request.
			if (bStopRawMode) { bStopRawMode = false; FrmMainRawEventHandler(null,null); }
			if (bStopCaliMode) { bStopCaliMode = false;FrmMainCaliEventHandler(null,null); }
			if (bStopCustCaliMode) { bStopCustCaliMode = false;  FrmMainCustCaliEventHandler(null,null); }
			if ((bApplicationTerminate) || (clsGlobalVariable.TerminateProgram))
			{
				objLogger.LogToFileNew("Application flag set" + bApplicationTerminate + "clsGlobalVariable.TerminateProgram" 
					+ clsGlobalVariable.TerminateProgram);
				// The timer is stopped before the port is closed so no later tick touches the
				// closed port. this.Close is skipped when the form is already closing.
				tmrMain.Enabled = false;
				objManager.objPort.CloseComPort();
				if (!bFrmClosing) { this.Close(); }
			}

			if (bFirmwareUpgrade)
			{
				tmrMain.Enabled = false;
				bUpgradePerformed = false;

				string strresult = "";
				bFirmwareUpgrade = false;
				clsVersionUpgrade objVerDyn = null;
				clsVersionUpgrade objVerFT = null;
				// An empty stored host version means no START response arrived, and the form is
				// closed. Otherwise the host version is checked against
				// clsVersionUpgrade.strFTMinVersion, and a failed check also closes the form.
				if (strlblFtVersionNo != "") 
				{
					objVerDyn = new clsVersionUpgrade(ref objManager,ref objLogger,strlblFtVersionNo);
					objVerFT = new clsVersionUpgrade(ref objManager,ref objLogger,clsVersionUpgrade.strFTMinVersion);
					bool bResetDyno = false;
					if ( !objVerDyn.PerformVersionCheck(objVerFT,ref bFullSupport, ref bResetDyno, ref bUpgradePerformed))
					{
						strresult = "User did not upload latest FT Host Version Number";
						objLogger.LogToFile(ref strresult);
						this.Close();
						tmrMain.Enabled = true;
						return;
					}
					else
					{
						// This section is used to send the dyno back to console mode and then reconnect
						if (bResetDyno)
						{
							// When the check asks for a Dyno reset, this sets the console-mode
							// flag and returns. The reconnect block then runs on a later tick.
							SetFrmTopMost(this);
							clsGlobalDefinitions.bPutDynoInConsoleMode = true;
							clsGlobalDefinitions.nInValidDataCount = 0;
							clsGlobalDefinitions.nBufferExceeded = 0;
						    tmrMain.Enabled = true;
							return;
						}
					}
				}
				else
				{
					strresult = "Haven't Received FT Host Version Number";
                    objLogger.LogToFile(ref strresult);
					tmrMain.Enabled = true;
					this.Close();
					return;
				}

				tmrMain.Enabled = true;
				return;
			}

			if (bSetMessageClear)
			{
				// Message boxes and the status label are cleared once the time set in
				// dtClearMessageMarker has passed. The reconnect block below sets that time to 60
				// seconds ahead.
				if (System.DateTime.Now > dtClearMessageMarker)
				{
					bSetMessageClear = false;
					txtBoxOutput.Text = "";
					txtBoxOutput2.Text = "";
					txtBoxOutput3.Text = "";
					lblReturnData.Text = "";
				}
				
			}

			// Force the grid to refresh itself - Somewhere along the way the control has be
			// resized so the buffers did not represent the current rendering size of the grid
			if (bRefreshDigitalGrid)
			{
				bRefreshDigitalGrid = false;
				// Recalculates row heights and repaints both digital grids and their tabs, so the
				// grids draw at their current size.
				this.dataGridCustCalDigital.UpdateRowHeightInfo(0,true);
				this.dataGridCustCalDigital.Refresh();
				this.dataGridCalDigital.UpdateRowHeightInfo(0,true);
				this.dataGridCalDigital.Refresh();
				this.tabCustCalibration.Refresh();
				this.tabCalibration.Refresh();
				this.tabMain.Refresh();
			}

			// Reconnection after the Dyno went offline or after an upgrade. The UI is locked and
			// the code waits on the form's thread, 8 s after going offline or 3 s after an
			// upgrade. It then sends "connect", waits another 3 s on success, and unlocks the UI.
			if ((clsGlobalDefinitions.bPutDynoInConsoleMode) && (!bFrmClosing) && (clsGlobalDefinitions.eWinState == clsGlobalDefinitions.sWindowOpen.eMain))
			{
				bool bRet = false;
				string strResult = "";

				tmrMain.Enabled = false;
				this.Cursor = Cursors.WaitCursor;
				SetFrmTopMost(this);

				int nSleep = 3000;
				string str = "";
				if (!bUpgradePerformed) 
				{
					str = "Dyno has gone offline. Reverting to console mode. Please wait 20 Seconds";
					this.lblCurrentPortStatus.Text = "Offline";
					nSleep = 8000;
				}
				else 
				{
					str = "Upgrade has been performed successfully."; 
					this.lblCurrentPortStatus.Text = "Offline";
				}

				SetControlText(lblReturnData,str);
				SetControlText(txtBoxOutput,str);
				SetControlText(txtBoxOutput2,str);
				SetControlText(txtBoxOutput3,str);


				tabMain.Enabled = false;
				btnModeChange.Enabled = false;
				btnHelp.Enabled = false;
				btnGetAllVersionNos.Enabled = false;
				System.Threading.Thread.Sleep(nSleep);

				bool bReturnAfterSuccess = false;
                // If the connect fails, the console-mode flag is cleared, so no further reconnect
                // is tried until something sets it again.
                bRet = ProcessUserFunctionType("connect", ref strResult, ref bReturnAfterSuccess);
				if (!bRet) 
				{
					strResult = "*** Error Unable to connect to Dyno  ****"; 
					objLogger.LogToFile(ref strResult);
					clsGlobalDefinitions.bPutDynoInConsoleMode = false;
					clsGlobalDefinitions.nInValidDataCount = 0;
					clsGlobalDefinitions.nBufferExceeded = 0;	
					bUpgradePerformed = false; 
					tmrMain.Enabled = true;
					return;
				}
				
				clsGlobalDefinitions.dtCheckTime = DateTime.Now;
				// Sets the time after which CheckConsoleConnection next queries the Dyno,
				// TIMEOUTDYNOCHECK seconds from now.
				clsGlobalDefinitions.dtCheckTime = clsGlobalDefinitions.dtCheckTime.AddSeconds(clsGlobalDefinitions.TIMEOUTDYNOCHECK);
				
				// 26/10/11. This is to compensate for machines running linux
				System.Threading.Thread.Sleep(3000);

				tabMain.Enabled = true;
				btnModeChange.Enabled = true;
				btnHelp.Enabled = true;
				btnGetAllVersionNos.Enabled = true;
				dtClearMessageMarker = DateTime.Now;
				dtClearMessageMarker = dtClearMessageMarker.AddSeconds(60);
				// Messages stay on screen for 60 seconds and then the message-clear block empties
				// them.
				bSetMessageClear = true;
				clsGlobalDefinitions.bPutDynoInConsoleMode = false;
				clsGlobalDefinitions.nInValidDataCount = 0;
				clsGlobalDefinitions.nBufferExceeded = 0;
				bUpgradePerformed = false;
				this.Cursor = Cursors.Default;
				tmrMain.Enabled = true;
			}

			if (bClearStatusTxt)
			{
				// Clear the Status Message  following a path, get or put request
				  bClearStatusTxt = false;
				  // need to do a sleep for a while, so the windows can catch up. 
                  System.Threading.Thread.Sleep(2000); 
				  // The label is cleared only after a 2 second sleep on the form's thread, so the
				  // status text stays visible for that long.
				  lblReturnData.Text = "";
				

			}

			
		}

		/// <summary>
		/// Once dtCheckTime has passed, asks the manager whether the Dyno is in binary mode. It
		/// discards the reply text, does not move dtCheckTime forward and always returns true.
		/// </summary>
		private bool CheckConsoleConnection()
		{
			string strresult = "";
			DateTime dtNow = System.DateTime.Now;

			if (dtNow > clsGlobalDefinitions.dtCheckTime) 
			{ 
				 objManager.AreWeInBinaryMode(ref strresult);
			}

			return true;
		}

		/// <summary>
		/// Directory commands are only sent in console mode and go through the download dispatcher.
		/// </summary>
		private void btnDIR_Click(object sender, System.EventArgs e)
		{
			if (!objManager.bConsoleMode) { DisplayErrorMsg("Dyno Application Running. Please revert to Console Mode"); return;}
			startDownLoadDispatcher("dir");
		}

		private void btnCD_Click(object sender, System.EventArgs e)
		{
			if (!objManager.bConsoleMode) { DisplayErrorMsg("Dyno Application Running. Please revert to Console Mode"); return;}
			startDownLoadDispatcher("cd");
		}

		private void btnEntry_Click(object sender, System.EventArgs e)
		{
			ProcessEntry();
		}

		/// <summary>
		/// Sends the typed command line. Outside console mode, only the exact, case-sensitive text
		/// "connect" is let through, so the user can still reconnect.
		/// </summary>
		void ProcessEntry()
		{
			lblReturnData.Text = "";
// 26/10/11 This did not work well when you want to connect and need to leave binary mode
  			if ((!objManager.bConsoleMode) && (txtCommandEntry.Text != "connect")) { DisplayErrorMsg("Dyno Application Running. Please revert to Console Mode"); return;}
			
			startDownLoadDispatcher(txtCommandEntry.Text);
		}

		/// <summary>
		/// Same as ProcessEntry, but for the second command box.
		/// </summary>
		void ProcessEntry2()
		{
			lblReturnData.Text = "";
			// 26/10/11 This did not work well when you want to connect and need to leave binary mode
			if ((!objManager.bConsoleMode) && (txtCommandEntry2.Text != "connect")) { DisplayErrorMsg("Dyno Application Running. Please revert to Console Mode"); return;}
			
			startDownLoadDispatcher(txtCommandEntry2.Text);
		}

		/// <summary>
		/// Shows a modal error dialog and blocks until the user closes it.
		/// </summary>
		void DisplayErrorMsg(string strMsg)
		{
			FrmErrorMsg frm = new FrmErrorMsg();
			frm.strErrorMsg = strMsg;
			frm.ShowDialog();
		}

		private void btnEntry2_Click(object sender, System.EventArgs e)
		{
			ProcessEntry2();
		}

	}
}
