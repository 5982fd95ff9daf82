/// <summary>
/// The values that an output path template can name, as read-only properties in constructor order.
/// </summary>
internal sealed class SixteenValueRecord<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16>
{
    public SixteenValueRecord(T1 documents, T2 desktop, T3 appData, T4 temp, T5 now, T6 year, T7 month, T8 day,
        T9 hour, T10 minute, T11 second, T12 ticks, T13 random, T14 guid, T15 userName, T16 machineName)
    {
        Documents = documents;
        Desktop = desktop;
        AppData = appData;
        Temp = temp;
        Now = now;
        Year = year;
        Month = month;
        Day = day;
        Hour = hour;
        Minute = minute;
        Second = second;
        Ticks = ticks;
        Random = random;
        Guid = guid;
        UserName = userName;
        MachineName = machineName;
    }

    public T1 Documents { get; }
    public T2 Desktop { get; }
    public T3 AppData { get; }
    public T4 Temp { get; }
    public T5 Now { get; }
    public T6 Year { get; }
    public T7 Month { get; }
    public T8 Day { get; }
    public T9 Hour { get; }
    public T10 Minute { get; }
    public T11 Second { get; }
    public T12 Ticks { get; }
    public T13 Random { get; }
    public T14 Guid { get; }
    public T15 UserName { get; }
    public T16 MachineName { get; }
}
