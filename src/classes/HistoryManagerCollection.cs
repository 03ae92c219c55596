/*
 * An observable list of devices, filled once in the constructor by a GET to the devices endpoint
 * through ApiRequest. The JSON array is read as DeviceLogin items, whose id and name are copied
 * into DeviceList entries. A null response leaves the list empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using quavoLix;

namespace quadeZa.classes
{
    class HistoryManagerCollection : ObservableCollection<DeviceList>
    {
        private const string DevicesUrl = "https://webapi.lorrivo.example/v1/devices";

        public HistoryManagerCollection()
        {
            var response = new ApiRequest().Request(DevicesUrl, null, "GET");
            if (response == null) return;

            foreach (var device in JsonConvert.DeserializeObject<List<DeviceLogin>>(response))
            {
                Add(new DeviceList { Id = device.id, Name = device.name });
            }
        }
    }
}
