using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MetaService
{
    /// <summary>
    /// The backtest settings window that MQL5CSharp.ShowForm runs: Setsettings fills it, each symbol
    /// chosen in it queues a request for the host, and its log shows what the host reports.
    /// </summary>
    public class StartingForm : Form
    {
        public ComboBox SymbolsListCmbBx = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox TimeFrameCmbBx = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public DateTimePicker StartDate = new DateTimePicker();
        public DateTimePicker CandlesDate = new DateTimePicker();
        public DateTimePicker EndDate = new DateTimePicker();
        public TextBox Deposittxtbx = new TextBox();
        public ComboBox CurrencyCmbBx = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        public ComboBox LeverageCmbBx = new ComboBox();
        public TextBox OrderExecutionDelay = new TextBox();
        public ListBox LogLstBx = new ListBox { Height = 150 };

        private int lastEventId;

        /// <summary>
        /// The request queued last, kept in step with the window's choices.
        /// </summary>
        private MQLEvent lastEvent = new MQLEvent();

        public StartingForm()
        {
            Session.StartingForm = this;
            Text = "Backtest settings";
            AutoSize = true;

            // One symbol a line, its name in the first comma-separated field.
            if (File.Exists(MQL5CSharp.SymbolInfoPath))
                foreach (string line in File.ReadAllLines(MQL5CSharp.SymbolInfoPath))
                    SymbolsListCmbBx.Items.Add(new Symbols { Name = line.Split(',')[0] });
            TimeFrameCmbBx.Items.AddRange(Enum.GetValues(typeof(EnumTimeFrame)).Cast<object>().ToArray());
            TimeFrameCmbBx.SelectedIndex = 0;
            CurrencyCmbBx.Items.AddRange(Enum.GetValues(typeof(Currencies)).Cast<object>().ToArray());
            CurrencyCmbBx.SelectedIndex = 0;

            TableLayoutPanel table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
            foreach ((string label, Control control) in new (string, Control)[] {
                ("Symbol", SymbolsListCmbBx), ("Time frame", TimeFrameCmbBx), ("Candles from", CandlesDate),
                ("Start date", StartDate), ("End date", EndDate), ("Deposit", Deposittxtbx), ("Currency", CurrencyCmbBx),
                ("Leverage", LeverageCmbBx), ("Execution delay (ms)", OrderExecutionDelay), ("Log", LogLstBx) }) {
                control.Width = 320;
                table.Controls.Add(new Label { Text = label, AutoSize = true });
                table.Controls.Add(control);
            }
            Controls.Add(table);

            SymbolsListCmbBx.SelectionChangeCommitted += SymbolsListCmbBx_SelectedIndexChanged;
            TimeFrameCmbBx.SelectedIndexChanged += FillLastEvent;
            CurrencyCmbBx.SelectedIndexChanged += FillLastEvent;
            StartDate.ValueChanged += FillLastEvent;
            EndDate.ValueChanged += FillLastEvent;
            CandlesDate.ValueChanged += FillLastEvent;

            MQL5CSharp.SetLogMethod(AddLogLine);
            MQL5CSharp.CurrentMQLEvent_ExecutionCompleted += LogCompletion;
            FormClosed += (sender, e) => {
                MQL5CSharp.CurrentMQLEvent_ExecutionCompleted -= LogCompletion;
                MQL5CSharp.SetLogMethod(null);
            };
        }

        /// <summary>
        /// Queues a request for the selected symbol with the window's choices.
        /// </summary>
        public void SymbolsListCmbBx_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!(SymbolsListCmbBx.SelectedItem is Symbols symbol)) return;

            lastEvent = new MQLEvent { EventId = ++lastEventId, Event = DLLEvents.SymbolChanged, SymbolName = symbol.Name };
            FillLastEvent(sender, e);
            MQL5CSharp.EventsQueue.Enqueue(lastEvent);
        }

        private void FillLastEvent(object sender, EventArgs e)
        {
            lastEvent.Time = (EnumTimeFrame)TimeFrameCmbBx.SelectedItem;
            lastEvent.DateFrom = StartDate.Value;
            lastEvent.DateTo = EndDate.Value;
            lastEvent.DateCandlesFrom = CandlesDate.Value;
            lastEvent.AccountCurrency = CurrencyCmbBx.SelectedItem.ToString();
        }

        /// <summary>
        /// Log lines come from the host's thread, so they are added on the window's own.
        /// </summary>
        private void AddLogLine(string line) => Invoke(new Action(() => LogLstBx.Items.Add(line)));

        private void LogCompletion(object sender, MQLEvent e) =>
            AddLogLine(e.Event == DLLEvents.BacktestReadyToRun ? $"{e.Event}" : $"{e.Event} {e.SymbolName}: {e.MqlEventStatus}");

        /// <summary>
        /// Called by CloseApp from the host's thread: closes the window on its own thread, which
        /// ends the Application.Run in ShowForm.
        /// </summary>
        public void StartingForm_FormClosing(bool closeApp)
        {
            if (closeApp) Invoke(new Action(Close));
        }
    }
}
