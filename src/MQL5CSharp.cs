/*
 * Connects an MQL5 host to a WinForms window through static members. ShowForm starts the window on
 * its own STA thread and waits until it is created; Setsettings then copies key=value settings
 * into its controls, and CloseApp closes it. Events are queued in EventsQueue; LoadEventFromQueue
 * makes the head the current event, and the Event* properties read that event's fields. Setting
 * EventStatusInt to a done, cancelled or failed status raises CurrentMQLEvent_ExecutionCompleted.
 * ShowForm must run before Setsettings or CloseApp, and LoadEventFromQueue before any Event*
 * property is read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MetaService
{
#pragma warning disable CS0168 // typically for un-caught exceptions

    public static class MQL5CSharp
    {

        /// <summary>
        /// Null until SetLogMethod is called; MQL_LogMessage uses a null-conditional call, so
        /// earlier messages are dropped without error.
        /// </summary>
        private static Action<string> AddLog;

        public static string LastErrorMsg { get; set; }

        public static void SetLogMethod(Action<string> addlog ) => AddLog = addlog;

        public static Random GetRandom = new Random();

        /// <summary>
        /// Set only by MQL_LogMessage on the exact text "Error"; nothing in this class clears it.
        /// </summary>
        public static bool Errorinloading = false;

        public static bool MetatraderBackTest = false;

        /// <summary>
        /// Only sets the flag; nothing in this class clears it.
        /// </summary>
        public static void MetatraderBacktest() => MetatraderBackTest = true;

        /// <summary>
        /// Takes one setting per line as key=value. Lines without '=' and unknown keys are skipped,
        /// and a value that fails to parse leaves its control unchanged.
        /// </summary>
        public static void Setsettings(string str)
        {
            try {
                // The host calls from its own thread; the window's controls are changed on the window's.
                if (Session.StartingForm.InvokeRequired) {
                    // Invoke blocks until the re-entrant call has run on the window's thread, so
                    // the settings are applied before this call returns.
                    Session.StartingForm.Invoke(new Action(() => Setsettings(str)));
                    return;
                }

                // Splitting on both characters with RemoveEmptyEntries makes CRLF, LF and blank
                // lines all work: "Symbol=A\r\n\r\nPeriod=H1" gives two items.
                string[] splitedstr = str.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string item in splitedstr) {
                    // Only the text between the first and second '=' is used: "a=b=c" yields value
                    // "b".
                    string[] keyValue = item.Split('=');
                    if (keyValue.Length < 2) continue;

                    // Only an exact, case-sensitive name match selects and locks the symbol. The
                    // change handler is called directly so that the window reacts to the new
                    // selection. With no match, the list stays as it was and stays enabled.
                    if (keyValue[0] == "Symbol") {
                        string symbol = keyValue[1];
                        foreach (object itm in Session.StartingForm.SymbolsListCmbBx.Items) {
                            if ((itm as Symbols).Name == symbol) {
                                Session.StartingForm.SymbolsListCmbBx.SelectedItem = itm;
                                Session.StartingForm.SymbolsListCmbBx_SelectedIndexChanged(Session.StartingForm.SymbolsListCmbBx, null);

                                Session.StartingForm.SymbolsListCmbBx.Enabled = false;
                                break;
                            }
                        }
                    } else if (keyValue[0] == "Period") {
                        // Enum.TryParse here is case-sensitive and also accepts a numeric string.
                        if (Enum.TryParse(keyValue[1], out EnumTimeFrame val))
                            Session.StartingForm.TimeFrameCmbBx.SelectedItem = val;
                    } else if (keyValue[0] == "FromDate") {
                        // DateTime.TryParse reads the value with the current culture's date rules.
                        if (DateTime.TryParse(keyValue[1], out DateTime fromdate)) {
                            Session.StartingForm.StartDate.Value = fromdate;

                            // For a start day D, the candles picker is set to D minus 21 days and
                            // may not go past D minus 1.
                            Session.StartingForm.CandlesDate.Value = fromdate.AddDays(-21d);
                            Session.StartingForm.CandlesDate.MaxDate = fromdate.AddDays(-1d);

                            Session.StartingForm.StartDate.Enabled = false;
                        }
                    } else if (keyValue[0] == "ToDate") {
                        if (DateTime.TryParse(keyValue[1], out DateTime todate)) {
                            Session.StartingForm.EndDate.Value = todate;
                            Session.StartingForm.EndDate.Enabled = false;
                        }
                    } else if (keyValue[0] == "Deposit") {
                        // Only a whole number from 0 to uint.MaxValue is accepted. The original
                        // text is written, so "100" stays "100".
                        if (uint.TryParse(keyValue[1], out _))
                            Session.StartingForm.Deposittxtbx.Text = keyValue[1];
                    } else if (keyValue[0] == "Currency") {
                        if (Enum.TryParse(keyValue[1], out Currencies acctval))
                            Session.StartingForm.CurrencyCmbBx.SelectedItem = acctval;
                    } else if (keyValue[0] == "Leverage") {
                        // Shown as a ratio: "100" becomes "1:100".
                        if (uint.TryParse(keyValue[1], out _))
                            Session.StartingForm.LeverageCmbBx.Text = $"1:{keyValue[1]}";
                    } else if (keyValue[0] == "ExecutionMode") {
                        if (uint.TryParse(keyValue[1], out _))
                            Session.StartingForm.OrderExecutionDelay.Text = keyValue[1];
                    }
                }

            } catch (Exception ex) {
                // An exception stops the loop, so lines after the failing one are not applied.
                MessageBox.Show(ex.Message);
            }
        }

        public static void MQL_LogMessage( string msg) {
            AddLog?.Invoke(msg);
            // Only the exact, case-sensitive text "Error" sets the flag; "error" or "Error: x" do
            // not.
            if (msg == "Error")
                Errorinloading = true;
        }

        public static void MQL_SetLastErrorMsg(string msg) => LastErrorMsg = msg;

        /// <summary>
        /// AnyEvent and LoadEventFromQueue read this queue; nothing in this class adds to it.
        /// </summary>
        public static Queue<MQLEvent> EventsQueue = new Queue<MQLEvent>();

        public static Queue<MQLEvent> CompletedEventsQueue = new Queue<MQLEvent>();

        public static bool ShowForm(string formName)
        {
            // WinForms needs a single-threaded apartment, so the window gets its own STA thread
            // and message loop.
            Thread thread = new Thread(() => {
                    Application.Run(new StartingForm());
            });
            thread.SetApartmentState(ApartmentState.STA);
            // Cleared before the thread starts, so the wait below cannot be satisfied by an
            // earlier window.
            Session.StartingForm = null;
            thread.Start();

            // Returns once this new window is shown, so that Setsettings and the log find it.
            while (Session.StartingForm?.Created != true)
                Thread.Sleep(10);
            // Returns true once the wait ends.
            return true;
        }
        
        public static void CloseApp() => Session.StartingForm.StartingForm_FormClosing(true);

        public static bool AnyEvent => EventsQueue.Any();

        /// <summary>
        /// Null until the first LoadEventFromQueue. Until then, every Event* property and
        /// EventStatusInt throws NullReferenceException.
        /// </summary>
        private static MQLEvent CurrentMQLEvent { get; set; }

        public static event EventHandler<MQLEvent> CurrentMQLEvent_ExecutionCompleted;

        public static int EventId => CurrentMQLEvent.EventId;

        public static DLLEvents EventName => CurrentMQLEvent.Event;

        public static int EventNameInt => (int)CurrentMQLEvent.Event;

        public static string EventSymbolName {
            get => CurrentMQLEvent.SymbolName;
            set => CurrentMQLEvent.SymbolName = value;
        }

        public static EnumTimeFrame EventTimeFrame => CurrentMQLEvent.Time;

        public static int EventTimeFrameInt => (int)CurrentMQLEvent.Time;

        public static string AccountCurrency => CurrentMQLEvent.AccountCurrency;

        public static string QouteCurrency => CurrentMQLEvent.QouteCurrency;

        public static string MarginCurrency => CurrentMQLEvent.MarginCurrency;

        public static string ProfitCurrency => CurrentMQLEvent.ProfitCurrency;

        public static string AccountCurrencies => CurrentMQLEvent.AccountCurrencies;


        /// <summary>
        /// Each date property uses the invariant culture, so '/' stays a literal slash whatever the
        /// machine's culture.
        /// </summary>
        public static string EventDateFrom => CurrentMQLEvent.DateFrom.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

        public static string EventDateTo => CurrentMQLEvent.DateTo.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

        public static string EventDateCandlesFrom => CurrentMQLEvent.DateCandlesFrom.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

        public static EnumMqlEventStatus EventStatus => CurrentMQLEvent.MqlEventStatus;

        /// <summary>
        /// The setter casts any int without a range check. Done raises the completion event.
        /// Cancelled raises it and then shows LastErrorMsg. Failed only raises it. The status is
        /// stored before handlers run, so a handler that throws leaves it changed, and the message
        /// box shows the error.
        /// </summary>
        public static int EventStatusInt {
            get => (int)CurrentMQLEvent.MqlEventStatus;
            set {
                try {

                    CurrentMQLEvent.MqlEventStatus = (EnumMqlEventStatus)value;

                    if (CurrentMQLEvent.MqlEventStatus == EnumMqlEventStatus.ExecutionDone && CurrentMQLEvent_ExecutionCompleted?.GetInvocationList().Length > 0) {

                        // The sender passed to handlers is the symbol name string, not an object.
                        CurrentMQLEvent_ExecutionCompleted?.Invoke(CurrentMQLEvent.SymbolName, CurrentMQLEvent);
                    }

                    if (CurrentMQLEvent.MqlEventStatus == EnumMqlEventStatus.ExecutionCancelled) {
                        CurrentMQLEvent_ExecutionCompleted?.Invoke(CurrentMQLEvent.SymbolName, CurrentMQLEvent);
                        MessageBox.Show(LastErrorMsg);
                    }

                    if (CurrentMQLEvent.MqlEventStatus == EnumMqlEventStatus.ExecutionFailed) {
                        CurrentMQLEvent_ExecutionCompleted?.Invoke(CurrentMQLEvent.SymbolName, CurrentMQLEvent);
                    }

                } catch (Exception ex) {
                    MessageBox.Show(ex.Message);
                }

            }
        }
        /// <summary>
        /// Tells subscribers that the backtest can start, but only if at least one handler is
        /// attached.
        /// </summary>
        public static void ReadyToRun() {

            try {
                if (CurrentMQLEvent_ExecutionCompleted?.GetInvocationList().Length > 0) {
                    // Handlers get a new event with only Event set, so its symbol, dates and
                    // status are defaults; the sender is CurrentMQLEvent's symbol name, or null
                    // before any event is loaded.
                    CurrentMQLEvent_ExecutionCompleted?.Invoke(CurrentMQLEvent?.SymbolName, new MQLEvent
                    {
                        Event = DLLEvents.BacktestReadyToRun
                    });
                }

            } catch (Exception ex) {
                MessageBox.Show(ex.Message);
            }

        }

        public static void LoadEventFromQueue()
        {
            // Dequeue throws InvalidOperationException on an empty queue, so callers check
            // AnyEvent first.
            CurrentMQLEvent = EventsQueue.Dequeue();
            // Every loaded event starts as waiting, whatever status it was queued with.
            CurrentMQLEvent.MqlEventStatus = EnumMqlEventStatus.WaitingForExecution;
            
        }

        /// <summary>
        /// Set from outside; nothing in this class reads these paths or the rates below.
        /// </summary>
        public static string SymbolInfoPath { get; set; }
        public static string historyRatesPath { get; set; }
        public static string historyTicksPath { get; set; }
        public static string NewsCSVPath { get; set; }


        public static double MarginExchangeRate { get; set; }
        public static double ProfitExchangeRate { get; set; }
        public static string AccountCurrenciesExist { get; set; }

    }

    /// <summary>
    /// Fixed message texts. msg5 to msg0 return the empty string; Meta_Msg and CSharp_Msg are plain
    /// settable values.
    /// </summary>
    public static class MQL5CSharp_Messages
    {
        public static string Bars_Loaded => "Bars Loaded";
        public static string No_Bars_Loaded => "No Bars Loaded";
        public static string Refresh_Button_clicked => "DLL msg: Refresh Button clicked";
        public static string Ticks_loaded => "Ticks loaded";
        public static string NO_Ticks_loaded => "0 Ticks loaded";
        public static string msg5 => "";
        public static string msg6 => "";
        public static string msg7 => "";
        public static string msg8 => "";
        public static string msg9 => "";
        public static string msg0 => "";

        public static string Meta_Msg { get; set; }
        public static string CSharp_Msg { get; set; }
    }

    /// <summary>
    /// Holds one queued request's data; MQL5CSharp exposes the current one through its Event*
    /// properties.
    /// </summary>
    public class MQLEvent : EventArgs
    {
        public int EventId { get; set; }
        public DLLEvents Event { get; set; }
        public string SymbolName { get; set; }
        /// <summary>
        /// Holds a timeframe enum, not a point in time.
        /// </summary>
        public EnumTimeFrame Time { get; set; }

        public EnumMqlEventStatus MqlEventStatus { get; set; }
        /// <summary>
        /// Nothing in this document reads or changes Attempts.
        /// </summary>
        public int Attempts { get; set; }
        //MT5
        public string AccountCurrency { get; set; }
        public string QouteCurrency { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public DateTime DateCandlesFrom { get; set; }
        public string AccountCurrencies { get; set; }
        public string MarginCurrency { get; set; }
        public string ProfitCurrency { get; set; }
    }

    /// <summary>
    /// Holds the one window reference that ShowForm clears and Setsettings and CloseApp use.
    /// </summary>
    class Session
    {
        public static StartingForm StartingForm { get; set; }
    }


#pragma warning restore CS0168 
}
