/*
 * Calls a subclass's DoReport on a timer, writing each report to a named file. The timer is
 * created stopped. Start requires a file name and arms it to fire immediately, then every
 * ReportInterval seconds. Each tick opens a fresh StreamWriter in append or overwrite mode and
 * passes it the time since the previous successful report. The file is closed afterwards. Errors
 * are printed to the console rather than thrown.
 */
using System;
using System.IO;
using System.Threading;

namespace MiriTor.Utilities
{
  public abstract class DDReporter
  {
    private string           fileName;
    private volatile bool    bEnabled;
    private volatile bool    bAppend;
                     /// <summary>
                     /// Seconds between reports. Timer calls convert it to milliseconds, so the
                     /// default 30.0 becomes 30000.
                     /// </summary>
                     double  reportInterval = 30.0;
    private readonly Timer   timer;
                     /// <summary>
                     /// MinValue marks "no report yet", which makes the next interval zero.
                     /// </summary>
                     DateTime lastReport  = DateTime.MinValue;
    private          object  openCloseLock  = new object();

    public DDReporter()
    {
      timer = new Timer(OnTimer, this, -1, -1);
    }

    public DDReporter(string reportFileName) : this()
    {
      CreateReportFile(reportFileName);
    }

    public DDReporter(string reportFileName, bool startnow) : this(reportFileName)
    {
      if (startnow)
        Start();
    }

    ~DDReporter()
    {
      // At process exit Mono may refuse the timer's thread; a finalizer must not throw.
      try
      {
        Stop();
        timer.Dispose();
      }
      catch
      {
      }
    }

    public bool Append
    {
      get { return bAppend; }
      set { bAppend = value; }
    }

    public string ReportFileName
    {
      get { return fileName; }
      set
      {
        lock (openCloseLock)
        {
          CreateReportFile(value);
        }
      }
    }

    public void ClearReportFile()
    {
      lock (openCloseLock)
      {
        if (fileName.Length > 0 && File.Exists(fileName))
        {
          File.Delete(fileName);
        }
      }
    }

    public double ReportInterval
    {
      get { return reportInterval; }
      set
      {
        if (reportInterval != value)
        {
          reportInterval = value;

          // Restarting the timer with due time 0 triggers an immediate report at the new period.
          if (bEnabled)
            timer.Change(0, Convert.ToInt64(reportInterval * 1000.0));
        }
      }
    }

    public void Start()
    {
      if (String.IsNullOrEmpty(fileName))
      {
        throw new InvalidOperationException("DDReporter : File name not set");
      }

      bEnabled = true;
      timer.Change(0, Convert.ToInt64(reportInterval * 1000.0));
    }

    public void Stop()
    {
      bEnabled = false;
      timer.Change(-1, -1);
      // Resetting means a restarted reporter's first interval is zero and does not span the
      // stopped time.
      lastReport = DateTime.MinValue;
    }

    private void CreateReportFile(string reportFileName)
    {
      // Names without a colon are resolved against the current directory. The directory and an
      // empty file are created if missing.
      if (!reportFileName.Contains(":"))
      {
        fileName = Path.GetFullPath(reportFileName);
      }
      else
      {
        fileName = reportFileName;
      }

      string dir = Path.GetDirectoryName(fileName);

      if (dir.Length > 0 && !Directory.Exists(dir))
      {
        Directory.CreateDirectory(dir);
      }

      if (!File.Exists(fileName))
      {
        File.Create(fileName).Close();
      }
    }

    private void DoReport()
    {
      StreamWriter writer;

      try
      {
        // When bAppend is false, each report overwrites the file, so it holds only the latest
        // report.
        writer = new StreamWriter(fileName, bAppend);
      }
      catch (Exception e)
      {
        Console.WriteLine("DDReporter - Error creating writer ({0})", e.Message);
        return;
      }

      try
      {
        DateTime thisReport = DateTime.Now;

        if(lastReport == DateTime.MinValue)
          lastReport = thisReport;

        TimeSpan interval = thisReport - lastReport;
        DoReport(writer,interval);
        // Updated only after DoReport succeeds. After a failure, the next interval also covers the
        // failed one.
        lastReport = thisReport;
      }
      catch (Exception e)
      {
        Console.WriteLine("DDReporter - Error ({0})", e.Message);
      }
      finally
      {
        writer.Close();
        writer.Dispose();
      }
    }

    private static void OnTimer(object callbackData)
    {
      DDReporter reporter = callbackData as DDReporter;

      // A timer tick that is already queued can still arrive after Stop, so the enabled flag is
      // checked again here.
      if (reporter.bEnabled && !String.IsNullOrEmpty(reporter.fileName))
      {
        reporter.DoReport();
      }
    }

    protected abstract void DoReport(StreamWriter writer, TimeSpan interval);
  }
}
