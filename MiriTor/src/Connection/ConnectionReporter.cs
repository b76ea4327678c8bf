/*
 * Writes a periodic text report of connection traffic, invoked through the base reporter's
 * timer-driven DoReport override. On each call it adds the elapsed interval to a running uptime
 * and writes a header: either the caller's header lines or a built-in date and timing line. It
 * then writes one block per connection returned by the caller's callback, followed by any footer
 * lines. The header, connection and footer callbacks are public fields that all receive the same
 * callbackData object. A per-connection Totals entry carries byte and error sums across reports.
 */
using System;
using System.Collections.Generic;
using MiriTor.Utilities;
using System.IO;

namespace MiriTor.Connection
{
  public class ConnectionReporter : DDReporter
  {
    /// <summary>
    /// Running sums for one connection, built by adding the counts read on each report; these are
    /// the figures printed as the "Total" lines.
    /// </summary>
    private class Totals
    {
      public long RxBytes = 0;
      public long RxErrors = 0;
      public long TxBytes = 0;
      public long TxErrors = 0;
    }

    public delegate List<IConnection> GetConnectionsCallback(object callbackData);
    public delegate List<string>      GetHeaderCallback(object callbackData, TimeSpan interval);
    public delegate List<string>      GetFooterCallback(object callbackData, TimeSpan interval);

    public GetConnectionsCallback     getConnections;
    public GetHeaderCallback          getHeader;
    public GetFooterCallback          getFooter;

          TimeSpan                    upTime = new TimeSpan(0);
          /// <summary>
          /// Keyed by the connection object itself. The entry made on a connection's first report
          /// lives for the reporter's lifetime, so totals keep growing across reports.
          /// </summary>
          Dictionary<IConnection, Totals>     totalsDict = new Dictionary<IConnection, Totals>();
          object                      callbackData;

    public ConnectionReporter(string fileName) : base(fileName)
    {
    }

    /// <summary>
    /// This overload calls the base constructor with no file name, so Start throws until
    /// ReportFileName is assigned.
    /// </summary>
    public ConnectionReporter(object callbackData)
    {
      this.callbackData = callbackData;
    }

    public ConnectionReporter(string fileName, object callbackData)
      : base(fileName)
    {
      this.callbackData = callbackData;
    }

    /// <summary>
    /// timeSpan is the report interval in seconds and is used only to compute the per-second rates.
    /// </summary>
    protected void ReportConnection(StreamWriter writer, IConnection conn, double timeSpan)
    {
      // Every counter is read with the argument true. The values read here are both printed and
      // added into the running totals.
      int rxMessageCount = conn.GetRxMessageCount(true);
      int rxByteCount = conn.GetRxByteCount(true);
      int rxErrorCount = conn.GetRxErrorCount(true);
      int txMessageCount = conn.GetTxMessageCount(true);
      int txByteCount = conn.GetTxByteCount(true);
      int txErrorCount = conn.GetTxErrorCount(true);

      Totals tot;
      if(!totalsDict.TryGetValue(conn, out tot))
      {
        tot = new Totals();
        totalsDict.Add(conn, tot);
      }

      tot.RxBytes += rxByteCount;
      tot.RxErrors += rxErrorCount;
      tot.TxBytes += txByteCount;
      tot.TxErrors += txErrorCount;

      string ts = conn.GetConnectionType().ToString();

      writer.WriteLine(String.Format("Connection : {0} ({1})", conn.GetName(), conn.GetStatus()));
      writer.WriteLine(String.Format("{0} Tx packets      = {1}", ts, txMessageCount));
      writer.WriteLine(String.Format("{0} Rx packets      = {1}", ts, rxMessageCount));
      writer.WriteLine(String.Format("{0} Tx bytes        = {1}", ts, txByteCount));
      writer.WriteLine(String.Format("{0} Rx bytes        = {1}", ts, rxByteCount));
      writer.WriteLine(String.Format("{0} Tx errors       = {1}", ts, txErrorCount));
      writer.WriteLine(String.Format("{0} Rx errors       = {1}", ts, rxErrorCount));
      writer.WriteLine();
      // Rates are skipped when the interval is under a millisecond. This covers the first report,
      // whose interval is zero. For example, 600 Tx packets over 30 s prints "20.00".
      if(timeSpan >= 0.001)
      {
        writer.WriteLine(String.Format("{0} Tx packets/sec  = {1:f2}", ts, (float) txMessageCount/timeSpan));
        writer.WriteLine(String.Format("{0} Rx packets/sec  = {1:f2}", ts, (float) rxMessageCount/timeSpan));
        writer.WriteLine(String.Format("{0} Tx bytes/sec    = {1:f2}", ts, (float) txByteCount/timeSpan));
        writer.WriteLine(String.Format("{0} Rx bytes/sec    = {1:f2}", ts, (float) rxByteCount/timeSpan));
        writer.WriteLine();
      }
      writer.WriteLine(String.Format("{0} Total Tx bytes  = {1}", ts, tot.TxBytes));
      writer.WriteLine(String.Format("{0} Total Rx bytes  = {1}", ts, tot.RxBytes));
      writer.WriteLine(String.Format("{0} Total Tx errors = {1}", ts, tot.TxErrors));
      writer.WriteLine(String.Format("{0} Total Rx errors = {1}", ts, tot.RxErrors));
      writer.WriteLine();
    }

    protected override void DoReport(StreamWriter writer, TimeSpan interval)
    {
      // upTime is the sum of all intervals passed in, printed in seconds as "Run Time".
      upTime      += interval;

      // A supplied header callback replaces the default header entirely, even if it returns null.
      if(getHeader != null)
      {
        List<string> headerText = getHeader(callbackData, interval);

        if(headerText != null)
        {
          foreach (string s in headerText)
          {
            writer.WriteLine(s);
          }
        }
      }
      else
      { 
        writer.WriteLine("Connection Report {0:F}",DateTime.Now);
        writer.WriteLine(String.Format("Timespan = {0:f2} Seconds;  Run Time  = {1}",interval.TotalSeconds, upTime.TotalSeconds));
        writer.WriteLine();
      }

      // With no connections callback, the report holds only header and footer.
      if(getConnections != null)
      {
        List<IConnection> conns = getConnections(callbackData);

        foreach (IConnection conn in conns)
          ReportConnection(writer, conn, interval.TotalSeconds);
      }

      if (getFooter != null)
      {
        List<string> footerText = getFooter(callbackData, interval);

        if(footerText != null)
        {
          foreach(string s in footerText)
          {
            writer.WriteLine(s);
          }
        }
      }
      // Flushes so the report reaches the file before the base class closes the writer.
      writer.Flush();
    }
  }
}
