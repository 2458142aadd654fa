/*
 * Reads typed values from a list of named PosCustomConfiguration entries, and builds that list
 * from a flat JSON object. Each getter takes the first entry whose Name matches exactly,
 * case-sensitive, and returns one slot of it or a value derived from it.
 * GetPosCustomConfigurationsFromJson picks the slot from each value's runtime type, so a getter
 * finds data only where parsing put it. For example, a JSON boolean is stored as 1 or 0 in
 * DecimalValue, and GetBoolValue reads it from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Models;
using System.Diagnostics;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
    public static class PosCustomConfigExtensions
    {
        /// <summary>
        /// True when an entry has this exact name, even if all its value slots are empty.
        /// </summary>
        public static bool ConfigExists(this List<PosCustomConfiguration> config, string ConfigName)
        {
            var configValue = config.Where(x => x.Name == ConfigName).FirstOrDefault();
            if (configValue == null) return false;
            return true;
        }
        
        public static decimal? GetDecimalValue(this List<PosCustomConfiguration> config, string ConfigName)
        {
            var configValue = config.Where(x => x.Name == ConfigName).FirstOrDefault();
            if (configValue == null) return null;
            return configValue.DecimalValue;
        }

        public static string GetStringValue(this List<PosCustomConfiguration> config, string ConfigName)
        {
            var configValue = config.Where(x => x.Name == ConfigName).FirstOrDefault();
            if (configValue == null) return null;
            return configValue.StringValue;
        }

        /// <summary>
        /// Each character of Delimiter is its own separator and empty pieces are dropped, so "a,,b"
        /// gives ["a","b"]. Null means the name is missing or the entry has no StringValue.
        /// </summary>
        public static string[] GetStringArrayValue(this List<PosCustomConfiguration> config, string ConfigName, string Delimiter = ",")
        {
            var stringValue = GetStringValue(config, ConfigName);

            if(stringValue != null)
            {
                return stringValue.Split(Delimiter.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            }

            return null;
        }

        /// <summary>
        /// A missing name, an empty or null StringValue, or JSON that fails to deserialize all give
        /// default(T). Failures go only to Trace and are never thrown.
        /// </summary>
        public static T DeserializeFromStringValue<T>(this List<PosCustomConfiguration> config, string ConfigName)
        {
            try
            {
                var stringValue = GetStringValue(config, ConfigName);
                if (string.IsNullOrEmpty(stringValue)) return default(T);
                return JsonConvert.DeserializeObject<T>(stringValue);
            }
            catch(Exception ex)
            {
                Trace.WriteLine($"Error deserializing {ConfigName}->StringValue from CustomConfiguration.\r\n{ex}");
                return default(T);
            }
        }

        /// <summary>
        /// Blob is filled during JSON parsing only for strings that IsBase64String accepts.
        /// </summary>
        public static byte[] GetByteArrayValue(this IEnumerable<PosCustomConfiguration> config, string ConfigName)
        {
            var configValue = config.Where(x => x.Name == ConfigName).FirstOrDefault();
            if (configValue == null) return null;
            return configValue.Blob;
        }

        /// <summary>
        /// DefaultValue applies only when the name is missing. An existing entry is true when
        /// DecimalValue is 1 or StringValue is "true" in any case, such as "TRUE". Anything else is
        /// false, including the string "1".
        /// </summary>
        public static bool GetBoolValue(this IEnumerable<PosCustomConfiguration> config, string ConfigName, bool DefaultValue = false)
        {
            var configValue = config.Where(x => x.Name == ConfigName).FirstOrDefault();
            if (configValue == null) return DefaultValue;
            if (configValue.DecimalValue == 1 ||
                configValue.StringValue != null && configValue.StringValue.ToLower() == "true") return true;
            return false;
        }

        /// <summary>
        /// Expects a JSON object and creates one entry per top-level property, with a name-only
        /// entry for a null value. JSON that deserializes to null gives an empty list, and invalid
        /// JSON throws.
        /// </summary>
        public static List<PosCustomConfiguration> GetPosCustomConfigurationsFromJson(this string json) 
        {
            try
            {
                var configValues = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

                if (configValues != null)
                {
                    List<PosCustomConfiguration> configs = new List<PosCustomConfiguration>();

                    foreach (var entry in configValues)
                    {
                        var key = entry.Key;
                        var val = entry.Value;

                        if (val == null)
                        {
                            configs.Add(new PosCustomConfiguration()
                            {
                                Name = key
                            });
                            continue;
                        }

                        // A string is tried first as a date, then as Base64, and is otherwise kept
                        // as plain text. In every case the original text stays in StringValue.
                        if (val is string)
                        {
                            // TryParse uses the current culture, so the same text may be taken as
                            // a date on one machine and not on another.
                            if (DateTime.TryParse((string)val, out var dt))
                            {
                                configs.Add(new PosCustomConfiguration()
                                {
                                    Name = key,
                                    DateTimeValue = dt,
                                    StringValue = (string)val
                                });
                            }
                            else if (IsBase64String(val.ToString()))
                            {
                                // Any non-date string that passes IsBase64String lands here, so
                                // plain words such as "test" (4 characters, all Base64 letters)
                                // also get a decoded Blob.
                                configs.Add(new PosCustomConfiguration()
                                {
                                    Name = key,
                                    Blob = Convert.FromBase64String((string)val),
                                    StringValue = (string)val
                                });
                            }
                            else
                                configs.Add(new PosCustomConfiguration()
                                {
                                    Name = key,
                                    StringValue = (string)val
                                });

                            continue;
                        }

                        if (val is long)
                        {
                            var v = Convert.ToInt64(val);
                            configs.Add(new PosCustomConfiguration()
                            {
                                Name = key,
                                DecimalValue = v
                            });
                            continue;
                        }

                        if (val is System.Int32)
                        {
                            var v = Convert.ToInt32(val);
                            configs.Add(new PosCustomConfiguration()
                            {
                                Name = key,
                                DecimalValue = v
                            });
                            continue;
                        }

                        if (val is decimal)
                        {
                            var v = Convert.ToDecimal(val);
                            configs.Add(new PosCustomConfiguration()
                            {
                                Name = key,
                                DecimalValue = v
                            });
                            continue;
                        }

                        // Convert.ToDecimal throws OverflowException for a double outside
                        // decimal's range, and that exception leaves through the catch below.
                        if (val is double)
                        {
                            var v = Convert.ToDecimal(val);
                            configs.Add(new PosCustomConfiguration()
                            {
                                Name = key,
                                DecimalValue = v
                            });
                            continue;
                        }

                        if (val is bool)
                        {
                            var v = Convert.ToBoolean(val);
                            configs.Add(new PosCustomConfiguration()
                            {
                                Name = key,
                                DecimalValue = v ? 1 : 0
                            });
                            continue;
                        }

                        // Gets only DateTimeValue and no StringValue, so GetStringValue returns
                        // null for this entry.
                        if (val is DateTime)
                        {
                            configs.Add(new PosCustomConfiguration()
                            {
                                Name = key,
                                DateTimeValue = (DateTime)val
                            });
                            continue;
                        }

                        // Any other value, such as a nested object or array, is stored as its JSON
                        // text so DeserializeFromStringValue can rebuild it.
                        configs.Add(new PosCustomConfiguration()
                        {
                            Name = key,
                            StringValue = JsonConvert.SerializeObject(val)
                        });
                        continue;
                    }

                    return configs;
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }

            return new List<PosCustomConfiguration>();
        }

        /// <summary>
        /// Runs a cheap length check, then a pattern check, then a real decode. For example, "abcd"
        /// has length 4, matches the pattern and decodes to three bytes, so the result is true.
        /// </summary>
        public static bool IsBase64String(string input)
        {
            // Base64 text comes in groups of 4 characters, so empty input or a length not
            // divisible by 4 is rejected before the regex runs.
            if (string.IsNullOrEmpty(input) || input.Length % 4 != 0)
            {
                return false;
            }

            // Allows only letters, digits, '+' and '/', followed by at most two '=' at the end.
            // Whitespace, which the decoder would skip, is rejected here.
            var regex = new System.Text.RegularExpressions.Regex("^[a-zA-Z0-9+/]*={0,2}$");
            if (!regex.IsMatch(input))
            {
                return false;
            }

            // A FormatException from the decoder is turned into false rather than passed on.
            try
            {
                Convert.FromBase64String(input);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
}
}
