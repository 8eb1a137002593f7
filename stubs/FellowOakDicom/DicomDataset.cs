// Stand-in for fo-dicom's FellowOakDicom.DicomDataset and DicomSequence: elements kept as raw little-endian values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FellowOakDicom
{
    internal sealed class DicomElement
    {
        public string VR;
        public byte[] Data;
        public bool Encapsulated;
    }

    public sealed class DicomSequence
    {
        public IList<DicomDataset> Items { get; } = new List<DicomDataset>();
    }

    public sealed class DicomDataset
    {
        internal static readonly Encoding Text = Encoding.GetEncoding("ISO-8859-1");

        internal readonly SortedDictionary<uint, object> Items = new SortedDictionary<uint, object>();

        public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values)
        {
            var vr = DicomTag.VrOf(tag.Key);
            if (vr == "US" || (object)values is byte[])
            {
                Items[tag.Key] = new DicomElement { VR = vr, Data = (object)values as byte[] ?? values.SelectMany(value => BitConverter.GetBytes(Convert.ToUInt16(value))).ToArray() };
                return this;
            }
            var text = string.Join("\\", (values ?? new T[0]).Select(value => value is DateTime date
                ? date.ToString(vr == "DA" ? "yyyyMMdd" : vr == "TM" ? "HHmmss" : "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture)));
            SetText(tag.Key, text);
            return this;
        }

        internal void SetText(uint key, string text)
        {
            var vr = DicomTag.VrOf(key);
            if (text.Length % 2 == 1)
                text += vr == "UI" ? "\0" : " ";
            Items[key] = new DicomElement { VR = vr, Data = Text.GetBytes(text) };
        }

        public DicomDataset Remove(params DicomTag[] tags)
        {
            foreach (var tag in tags)
                Items.Remove(tag.Key);
            return this;
        }

        public bool TryGetSequence(DicomTag tag, out DicomSequence sequence)
        {
            sequence = Items.TryGetValue(tag.Key, out var item) ? item as DicomSequence : null;
            return sequence != null;
        }

        public bool TryGetString(DicomTag tag, out string value)
        {
            value = Items.TryGetValue(tag.Key, out var item) && item is DicomElement element && !element.Encapsulated
                ? Text.GetString(element.Data).TrimEnd(' ', '\0')
                : null;
            return value != null;
        }

        public string GetString(DicomTag tag)
        {
            if (!TryGetString(tag, out var value))
                throw new KeyNotFoundException($"Tag ({tag.Key >> 16:X4},{tag.Key & 0xFFFF:X4}) not found in dataset");
            return value;
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) => GetValueOrDefault(tag, 0, defaultValue);

        public T GetValueOrDefault<T>(DicomTag tag, int index, T defaultValue)
        {
            if (!Items.TryGetValue(tag.Key, out var item) || !(item is DicomElement element) || element.Encapsulated)
                return defaultValue;
            var values = Values(element);
            return index < values.Length ? (T)Convert.ChangeType(values[index], typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }

        private static object[] Values(DicomElement element)
        {
            var data = element.Data;
            switch (element.VR)
            {
                case "US": return Enumerable.Range(0, data.Length / 2).Select(i => (object)BitConverter.ToUInt16(data, i * 2)).ToArray();
                case "SS": return Enumerable.Range(0, data.Length / 2).Select(i => (object)BitConverter.ToInt16(data, i * 2)).ToArray();
                case "UL": return Enumerable.Range(0, data.Length / 4).Select(i => (object)BitConverter.ToUInt32(data, i * 4)).ToArray();
                case "SL": return Enumerable.Range(0, data.Length / 4).Select(i => (object)BitConverter.ToInt32(data, i * 4)).ToArray();
                case "FL": return Enumerable.Range(0, data.Length / 4).Select(i => (object)BitConverter.ToSingle(data, i * 4)).ToArray();
                case "FD": return Enumerable.Range(0, data.Length / 8).Select(i => (object)BitConverter.ToDouble(data, i * 8)).ToArray();
            }
            var text = Text.GetString(data).TrimEnd(' ', '\0');
            return text.Length == 0 ? new object[0] : text.Split('\\').Select(value => (object)value.Trim()).ToArray();
        }
    }
}
