/*
 * Builds a pickup-point record from a JSON object returned by the server. It copies fixed string
 * fields, derives a caption flag from whether one key exists, and reads a counter flag.
 */
using System.ComponentModel;

namespace Ixnetix
{
    public class PVZInformation : INotifyPropertyChanged
    {
        public PVZInformation(Newtonsoft.Json.Linq.JObject jsonDictionary)
        {
            // A missing key casts to null for these string properties rather than throwing.
            Id = (string)jsonDictionary["pvz_id"];
            Name = (string)jsonDictionary["name"];
            Type = (string)jsonDictionary["pvz_type"];
            AvailableLabel = (string)jsonDictionary["available_label"];
            Created_At = (string)jsonDictionary["created_at"];
            Updated_AT = (string)jsonDictionary["updated_at"];
            // The flag depends on whether the key is present, not on its value. A present key with
            // a null value still sets true, with a null inscription.
            if (jsonDictionary.ContainsKey("label_inscription"))
            {
                HasUnlockFirmwareCaption = true;
                Label_inscription = (string)jsonDictionary["label_inscription"];
            }
            else
            {
                HasUnlockFirmwareCaption = false;
            }
            // Unlike the string casts, a missing or null enable_counter makes this cast throw,
            // because bool cannot hold null.
            HasViewLabelCounter = (bool)jsonDictionary["enable_counter"];
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string AvailableLabel { get; set; }
        public string Created_At { get; set; }/* "2022-01-13 09:39:32" */
        public string Updated_AT { get; set; }/* "2022-01-13 09:39:32" */
        public string Label_inscription { get; set; }
        public bool HasUnlockFirmwareCaption { get; set; }/* если присутствует label_inscription, то true, иначе false */
        public bool HasViewLabelCounter { get; set; }/* флаг включенного показа количества печатаемых этикеток, если он вырублен то никаких  надписей Этикетка i из n*/

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
