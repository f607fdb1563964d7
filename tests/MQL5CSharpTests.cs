/*
 * Runs xUnit tests on the static MQL5CSharp bridge and the StartingForm window that it opens. The
 * constructor writes a temporary symbols file, empties the shared event queue and opens the window
 * through ShowForm, then keeps Session.StartingForm. Dispose closes the window if it is still open
 * and deletes the file. The tests cover several things: Setsettings filling and locking the
 * controls from tester text, the window's own thread, reading queued events, log lines and the
 * Errorinloading flag, and date text that does not depend on the culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share the window and the queues, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MetaService.Tests
{
    /// <summary>
    /// Each test opens the window as the host does, on a symbols file of three symbols.
    /// </summary>
    public class MQL5CSharpTests : IDisposable
    {
        /// <summary>
        /// Tester settings as key=value lines under a section header, in the form that Setsettings
        /// parses.
        /// </summary>
        private const string Tester = "[Tester]\nSymbol=GBPUSD\nPeriod=H4\nFromDate=2024.01.10\nToDate=2024.03.01\n"
            + "Deposit=5000\nCurrency=EUR\nLeverage=100\nExecutionMode=27\n";

        private readonly StartingForm form;

        public MQL5CSharpTests()
        {
            // The path is set before ShowForm, so the window opens with these three symbols only.
            MQL5CSharp.SymbolInfoPath = Path.GetTempFileName();
            File.WriteAllText(MQL5CSharp.SymbolInfoPath, "EURUSD,Euro\nGBPUSD,Pound\nUSDJPY,Yen\n");
            // The queue is static and outlives each test, so it is emptied here; otherwise
            // AnyEvent would still see events from earlier tests.
            MQL5CSharp.EventsQueue.Clear();
            MQL5CSharp.ShowForm("StartingForm");
            form = Session.StartingForm;
        }

        public void Dispose()
        {
            // Tests that already called CloseApp have a disposed form, so the second close is
            // skipped.
            if (!form.IsDisposed)
                MQL5CSharp.CloseApp();
            File.Delete(MQL5CSharp.SymbolInfoPath);
        }

        [Fact]
        public void SetsettingsFillsAndLocksTheWindowAndSkipsWhatItCannotRead()
        {
            // Invoke returns the window's thread, and the handler records the thread that the
            // selection change runs on.
            Thread formThread = (Thread)form.Invoke(new Func<Thread>(() => Thread.CurrentThread)), changedOn = null;
            form.SymbolsListCmbBx.SelectedIndexChanged += (sender, e) => changedOn = Thread.CurrentThread;

            // Windows line endings, from the host's thread.
            MQL5CSharp.Setsettings(Tester.Replace("\n", "\r\n"));

            // Setsettings runs on the test thread, but the change is seen on the window's thread,
            // so the call is passed over to it.
            Assert.Same(formThread, changedOn);
            Assert.Equal("GBPUSD", form.SymbolsListCmbBx.Text);
            Assert.Equal(EnumTimeFrame.H4, form.TimeFrameCmbBx.SelectedItem);
            Assert.Equal(Currencies.EUR, form.CurrencyCmbBx.SelectedItem);
            Assert.Equal(new DateTime(2024, 1, 10), form.StartDate.Value);
            Assert.Equal(new DateTime(2024, 3, 1), form.EndDate.Value);
            // FromDate 2024-01-10 gives a candles date 21 days earlier, 2023-12-20, capped at the
            // day before, 2024-01-09.
            Assert.Equal(new DateTime(2023, 12, 20), form.CandlesDate.Value);
            Assert.Equal(new DateTime(2024, 1, 9), form.CandlesDate.MaxDate);
            // A leverage of 100 is shown as "1:100".
            Assert.Equal(new[] { "5000", "1:100", "27" }, new[] { form.Deposittxtbx.Text, form.LeverageCmbBx.Text, form.OrderExecutionDelay.Text });
            Assert.False(form.SymbolsListCmbBx.Enabled || form.StartDate.Enabled || form.EndDate.Enabled);

            // A negative deposit, an unknown period and a symbol missing from the file are each
            // skipped, so the earlier values stay.
            MQL5CSharp.Setsettings("Deposit=-5\nPeriod=H5\nSymbol=NOSUCH\n");

            Assert.Equal("5000", form.Deposittxtbx.Text);
            Assert.Equal(EnumTimeFrame.H4, form.TimeFrameCmbBx.SelectedItem);
            Assert.Equal("GBPUSD", form.SymbolsListCmbBx.Text);
        }

        [Fact]
        public void ShowFormOpensTheWindowOnItsOwnThreadAndCloseAppEndsIt()
        {
            Thread formThread = (Thread)form.Invoke(new Func<Thread>(() => Thread.CurrentThread));
            Assert.True(form.Visible);
            Assert.NotSame(Thread.CurrentThread, formThread);

            // With no symbol selected, nothing is queued.
            form.SymbolsListCmbBx_SelectedIndexChanged(form.SymbolsListCmbBx, null);
            // The handler is called directly with null event arguments.
            Assert.False(MQL5CSharp.AnyEvent);

            MQL5CSharp.CloseApp();

            // The window's thread must end within five seconds of CloseApp.
            Assert.True(formThread.Join(5000));
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void TheHostReadsTheTestersRequestAndItsStatusReachesTheLog()
        {
            // Setting the symbol queues one SymbolChanged event that holds the window's values.
            MQL5CSharp.Setsettings(Tester);

            Assert.True(MQL5CSharp.AnyEvent);
            MQL5CSharp.LoadEventFromQueue();
            Assert.False(MQL5CSharp.AnyEvent);
            Assert.Equal(1, MQL5CSharp.EventId);
            Assert.Equal((int)DLLEvents.SymbolChanged, MQL5CSharp.EventNameInt);
            Assert.Equal("GBPUSD", MQL5CSharp.EventSymbolName);
            // 16388 is the number of EnumTimeFrame.H4.
            Assert.Equal(16388, MQL5CSharp.EventTimeFrameInt);
            Assert.Equal(new[] { "2023/12/20", "2024/01/10", "2024/03/01" },
                new[] { MQL5CSharp.EventDateCandlesFrom, MQL5CSharp.EventDateFrom, MQL5CSharp.EventDateTo });
            Assert.Equal("EUR", MQL5CSharp.AccountCurrency);
            Assert.Equal((int)EnumMqlEventStatus.WaitingForExecution, MQL5CSharp.EventStatusInt);

            // Each status assignment adds a log line of the form "kind symbol: status", and
            // ReadyToRun logs BacktestReadyToRun.
            MQL5CSharp.EventStatusInt = (int)EnumMqlEventStatus.ExecutionDone;
            MQL5CSharp.EventStatusInt = (int)EnumMqlEventStatus.ExecutionFailed;
            MQL5CSharp.ReadyToRun();

            Assert.Equal(new[] { "SymbolChanged GBPUSD: ExecutionDone", "SymbolChanged GBPUSD: ExecutionFailed", "BacktestReadyToRun" },
                form.LogLstBx.Items.Cast<string>());
        }

        [Fact]
        public void LogMessagesReachTheWindowAndOnlyErrorSetsErrorinloading()
        {
            MQL5CSharp.Errorinloading = false;

            // A message that only starts with "Error" leaves the flag unset.
            MQL5CSharp.MQL_LogMessage("Error loading bars");
            Assert.False(MQL5CSharp.Errorinloading);
            MQL5CSharp.MQL_LogMessage("Error");
            Assert.True(MQL5CSharp.Errorinloading);

            Assert.Equal(new[] { "Error loading bars", "Error" }, form.LogLstBx.Items.Cast<string>());
        }

        [Fact]
        public void TheDateGettersReadYearMonthDayWithSlashesUnderAnyCulture()
        {
            MQL5CSharp.EventsQueue.Enqueue(new MQLEvent { DateCandlesFrom = new DateTime(2023, 12, 20), DateFrom = new DateTime(2024, 1, 10), DateTo = new DateTime(2024, 3, 1) });
            MQL5CSharp.LoadEventFromQueue();
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try {
                // The de-DE culture uses dots between date parts, so the slashes show that the
                // format is fixed.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(new[] { "2023/12/20", "2024/01/10", "2024/03/01" },
                    new[] { MQL5CSharp.EventDateCandlesFrom, MQL5CSharp.EventDateFrom, MQL5CSharp.EventDateTo });
            } finally {
                // The culture is restored in finally, so later tests run under the original one.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
