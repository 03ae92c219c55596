/*
 * An observable list of one device's clipboard items, filled in the constructor by a GET to that
 * device's clipboards endpoint, with the device id placed in the address. Items are sorted by id,
 * highest first, so ids 5, 9 and 7 are added as 9, 7, 5. Each one is copied into a History with
 * its type, text, file address and creation time. A null response leaves the list empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using quavoLix;

namespace quadeZa.classes
{
    class NotifyManagerCollection : ObservableCollection<History>
    {
        private const string DeviceClipboardsUrl = "https://webapi.lorrivo.example/v1/devices/{0}/clipboards";

        public NotifyManagerCollection(int deviceId)
        {
            var response = new ApiRequest().Request(String.Format(DeviceClipboardsUrl, deviceId), null, "GET");
            if (response == null) return;

            foreach (var clipboard in JsonConvert.DeserializeObject<List<DeviceListResponse>>(response).OrderByDescending(item => item.id))
            {
                Add(new History
                {
                    Id = clipboard.id,
                    Type = clipboard.type,
                    FileUrl = clipboard.file_url,
                    Text = clipboard.text,
                    CreatedAt = Convert.ToDateTime(clipboard.created_at)
                });
            }
        }
    }
}
