/*
 * Plain id and name pair; HistoryManagerCollection fills one per device from the devices answer.
 */
namespace quadeZa.classes
{
    class DeviceList
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
