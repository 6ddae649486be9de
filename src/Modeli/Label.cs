/*
 * Label record: id, name, and the mainlabelid value stored as Type.
 */
namespace UsageReport.Modeli
{
    public class Label
    {
        public int Id { get; set; }

        public int Type { get; set; }

        public string Name { get; set; }
    }
}
