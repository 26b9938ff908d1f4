/*
 * Keeps per-order records in a static in-memory list, loaded from data.json in the plug-in's data
 * directory on first use of Storage and written back only by Save. Adding, removing, clearing and
 * state changes touch memory alone, so they are lost unless Save follows. The status query returns
 * a new list holding the same record objects.
 */
using Resto.Front.Api.V5;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.MivaNia
{
    public static class Storage
    {
        static List<FennovexData> data { get; set; }

        static Storage()
        {
            string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            if (!File.Exists(path))
                data = new List<FennovexData>();
            else
            {
                // An empty or "null" JSON file deserializes to null, which starts an empty list.
                data = JsonConvert.DeserializeObject<List<FennovexData>>(File.ReadAllText(path)) ?? new List<FennovexData>();
            }
        }

        /// <summary>
        /// No duplicate check: an id added twice is kept twice, and GetData or SetState then sees
        /// only the first.
        /// </summary>
        public static void AddData(FennovexData item)
        {
            data.Add(item);
        }

        public static void RemoveData(Guid OrderId)
        {
            // Removes every record with this id, duplicates included.
            data.RemoveAll(a => a.orderId == OrderId);
        }



        public static void Save()
        {
            string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            File.WriteAllText(path, JsonConvert.SerializeObject(data));
        }

        internal static FennovexData GetData(Guid OrderId)
        {
            return data.FirstOrDefault(a => a.orderId == OrderId);
        }

        internal static List<FennovexData> GetData(OrderStatusEnum status)
        {
            return data.Where(a => a.status == status).ToList();
        }
        internal static void RemoveAllData()
        {
            // Clears memory only; data.json keeps the old records until Save runs.
            data = new List<FennovexData>();
        }

        internal static void SetState(Guid id, OrderStatusEnum status, bool processed = true)
        {
            // An unknown id changes nothing; only the first matching record is updated.
            if (data.FirstOrDefault(a => a.orderId == id) != null)
            {
                data.FirstOrDefault(a => a.orderId == id).status = status;
                data.FirstOrDefault(a => a.orderId == id).processed = processed;
            }
        }
    }
}
