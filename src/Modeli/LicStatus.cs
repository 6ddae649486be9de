/*
 * History action codes from stats.keyshistory; NOTFOUND marks a key without history.
 */
namespace UsageReport.Modeli
{
    public enum LicStatus
    {
        NOTFOUND = -1,
        CREATED = 0,
        ACTIVATED = 1,
        DELETED = 2,
        SOFTRESET = 3,
        HARDRESET = 4,
        DISABLED = 5,
        RENEWED = 6,
        THIRDPARTYKEY = 7,
    }
}
