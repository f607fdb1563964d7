// Stands in for the MetaTrader 5 terminal and its Expert Advisor, which load MetaService.dll and
// can't run here: it opens the window, hands it the tester's settings and answers its requests
// through the members that MetaTrader can call.
using System;
using System.IO;
using System.Threading;
using MetaService;

static class Program
{
    static void Main(string[] args)
    {
        MQL5CSharp.SymbolInfoPath = args[0];
        MQL5CSharp.ShowForm("StartingForm");
        if (args.Length > 1) {
            MQL5CSharp.MetatraderBacktest();
            MQL5CSharp.Setsettings(File.ReadAllText(args[1]));
        }

        // The Expert Advisor's timer.
        new Thread(() => {
            while (true) {
                while (MQL5CSharp.AnyEvent) {
                    MQL5CSharp.LoadEventFromQueue();
                    Console.WriteLine($"Request {MQL5CSharp.EventId}: event {MQL5CSharp.EventNameInt}, {MQL5CSharp.EventSymbolName}, "
                        + $"time frame {MQL5CSharp.EventTimeFrameInt}, candles from {MQL5CSharp.EventDateCandlesFrom}, "
                        + $"test {MQL5CSharp.EventDateFrom} to {MQL5CSharp.EventDateTo}, {MQL5CSharp.AccountCurrency}");
                    MQL5CSharp.MQL_LogMessage($"Host: {MQL5CSharp_Messages.Bars_Loaded} for {MQL5CSharp.EventSymbolName}");
                    MQL5CSharp.EventStatusInt = (int)EnumMqlEventStatus.ExecutionDone;
                    if (MQL5CSharp.MetatraderBackTest)
                        MQL5CSharp.ReadyToRun();
                }
                Thread.Sleep(100);
            }
        }) { IsBackground = true }.Start();

        Console.WriteLine("Press Enter to close the window.");
        Console.ReadLine();
        MQL5CSharp.CloseApp();
    }
}
