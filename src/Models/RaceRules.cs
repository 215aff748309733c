using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RankedPeak.Models
{
    /// <summary>
    /// Die vom Host gesetzten Abweichungen eines Rennens von den Vorgaben: Items (Ressourcenname
    /// ohne "Item_" -> Wert) und Einstellungen (RunSettings-Name -> Wert). Nur Werte, die von
    /// ihrer Grundlinie abweichen, stehen in den Listen. ReviveDead liegt daneben und zaehlt
    /// nicht als Regel; es reist als eigenes Feld.
    /// </summary>
    public class RaceRules
    {
        public Dictionary<string, int> Items { get; } = new Dictionary<string, int>();
        public Dictionary<string, int> Settings { get; } = new Dictionary<string, int>();
        public bool ReviveDead { get; set; }

        /// <summary>Anzahl der abweichenden Werte.</summary>
        public int Count => Items.Count + Settings.Count;

        public bool IsEmpty => Count == 0;

        public RaceRules Clone()
        {
            var copy = new RaceRules { ReviveDead = ReviveDead };
            foreach (KeyValuePair<string, int> entry in Items) copy.Items[entry.Key] = entry.Value;
            foreach (KeyValuePair<string, int> entry in Settings) copy.Settings[entry.Key] = entry.Value;
            return copy;
        }

        /// <summary>
        /// Setzt einen Wert; ein Wert gleich der Grundlinie ist keine Abweichung und fliegt aus der
        /// Liste.
        /// </summary>
        public static void Set(Dictionary<string, int> bucket, string key, int value, int baseline)
        {
            if (value == baseline) bucket.Remove(key);
            else bucket[key] = value;
        }

        /// <summary>{"items": {...}, "settings": {...}} fuer Server und Vorlagen-Datei.</summary>
        public JObject ToJson()
        {
            return new JObject
            {
                ["items"] = JObject.FromObject(Items),
                ["settings"] = JObject.FromObject(Settings),
            };
        }

        /// <summary>Null ohne Objekt (fehlt, JSON null); Eintraege ohne ganze Zahl fallen weg.</summary>
        public static RaceRules FromJson(JToken token)
        {
            if (!(token is JObject root)) return null;
            var rules = new RaceRules();
            Read(root["items"], rules.Items);
            Read(root["settings"], rules.Settings);
            return rules;
        }

        private static void Read(JToken token, Dictionary<string, int> bucket)
        {
            if (!(token is JObject values)) return;
            foreach (JProperty property in values.Properties())
            {
                if (property.Value.Type == JTokenType.Integer) bucket[property.Name] = property.Value.Value<int>();
            }
        }
    }
}
