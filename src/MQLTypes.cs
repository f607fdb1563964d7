/*
 * Holds the values passed between the window and the host: time frames under their
 * trading-platform numbers, account currencies, event kinds and event statuses, which the host
 * reads as plain ints, plus a symbol type.
 */
namespace MetaService
{
    /// <summary>
    /// MetaTrader 5's time frames under their own names and numbers.
    /// </summary>
    public enum EnumTimeFrame
    {
        M1 = 1, M2 = 2, M3 = 3, M4 = 4, M5 = 5, M6 = 6, M10 = 10, M12 = 12, M15 = 15, M20 = 20, M30 = 30,
        H1 = 16385, H2 = 16386, H3 = 16387, H4 = 16388, H6 = 16390, H8 = 16392, H12 = 16396,
        D1 = 16408, W1 = 32769, MN1 = 49153
    }

    public enum Currencies
    {
        USD, EUR, GBP, JPY, CHF, AUD, CAD, NZD
    }

    public enum EnumMqlEventStatus
    {
        /// <summary>
        /// The host reads and sets statuses as these ints through EventStatusInt, so changing a
        /// number changes what the host sees.
        /// </summary>
        WaitingForExecution = 0,
        ExecutionDone = 1,
        ExecutionCancelled = 2,
        ExecutionFailed = 3
    }

    public enum DLLEvents
    {
        SymbolChanged,
        BacktestReadyToRun
    }

    public class Symbols
    {
        public string Name { get; set; }

        /// <summary>
        /// The object prints as its name alone.
        /// </summary>
        public override string ToString() => Name;
    }
}
