namespace FedexOnlineServiceHelper
{
    /// <summary>
    /// Outcome of a ship or rate call: Failed once any package fails.
    /// </summary>
    public enum ShipStatus
    {
        Success,
        Failed
    }

    /// <summary>
    /// PRODUCTION sends the calls to the carrier's live hosts; DEVELOPEMENT keeps each client's
    /// default URL.
    /// </summary>
    public enum AppMode
    {
        DEVELOPEMENT,
        PRODUCTION
    }

    /// <summary>
    /// Label file formats; the name is used as the label file's extension.
    /// </summary>
    public enum ImageFormats
    {
        PDF
    }
}
