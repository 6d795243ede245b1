/*
 * Holds the serializable shape of user presets: each preset records its kind as an id string, its
 * name and its key/value pairs as XML attributes, and ToDictionary turns those pairs into a lookup
 * for the store.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PribeZa.EffectPresets
{
    /// <summary>
    /// settings.xml に置く形。並び順は保存した順で、保存の度に新しいのが末尾へ付く。
    /// </summary>
    public class EffectPresetSetting
    {
        public List<UserEffectPreset> presets = new();
        public string lastFolder = ""; // 入出力の開始位置。ファイル名は置かない
    }

    public class UserEffectPreset
    {
        [XmlAttribute] public string kind = ""; // EffectPresetKindInfo の Id
        [XmlAttribute] public string name = "";
        public List<UserEffectPresetValue> values = new();

        /// <summary>値を辞書にする。キーが空のものや有限でない値は入れない。</summary>
        public Dictionary<string, float> ToDictionary()
        {
            var d = new Dictionary<string, float>(StringComparer.Ordinal);
            foreach (var v in values)
            {
                // Later duplicates of a key overwrite earlier ones, and NaN or infinite values are
                // skipped.
                if (!string.IsNullOrEmpty(v.key) && float.IsFinite(v.value)) d[v.key] = v.value;
            }
            return d;
        }
    }

    public class UserEffectPresetValue
    {
        [XmlAttribute] public string key = "";
        [XmlAttribute] public float value;
    }
}
