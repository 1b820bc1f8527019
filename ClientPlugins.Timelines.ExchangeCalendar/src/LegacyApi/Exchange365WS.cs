namespace Exchange365WS;

/// <summary>
/// A calendar item as Exchange Web Services gives it (types namespace), with the members the importer reads.
/// </summary>
public class CalendarItemType
{
    public ItemIdType ItemId { get; set; }

    public string Subject { get; set; }

    public string Location { get; set; }

    public string[] Categories { get; set; }

    /// <summary>
    /// UTC.
    /// </summary>
    public DateTime Start { get; set; }

    /// <summary>
    /// UTC.
    /// </summary>
    public DateTime End { get; set; }

    public bool IsAllDayEvent { get; set; }
}

public class ItemIdType
{
    public string Id { get; set; }
}
