/*
 * Converts device settings between translated labels, byte codes and per-family template objects,
 * and moves them between a device (over a mesh session) and the DeviceConfigurations table. The
 * template getters build fresh lists of configuration objects for seven families (Bs, Lt, Li, Dl,
 * Sw, Ls, Ms), and GetDeviceConfigurationFromDbName searches those lists by DbName. The lookup
 * tables and their Convert methods translate between UI strings and the bytes a device uses.
 * SetConfiguration, ValidateConfiguration and QueryConfiguration pick the request command and
 * response event from the configuration's runtime type. LoadConfigurations and SaveConfigurations
 * run them over a sequence one at a time, stage each value through StoreConfiguration, and save
 * the database context once in a finally block.
 */
using Syrivan.BradeFen;
using Syrivan.BradeFen.Command;
using Syrivan.BradeFen.Process;
using Syrivan.Smart.Localization;
using Syrivan.Smart.Models;
using Syrivan.Zdb.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Syrivan.Smart.Helpers
{
    /// <summary>
    /// All the lookup tables below are static and filled once, when the type is first initialized,
    /// so every Translator.GetString call inside an initializer runs only at that moment.
    /// </summary>
    public static class DeviceConfigurationHelper
    {
        #region Template

        /// <summary>
        /// Maps each translated level-type label to its BsLevel code. A Dictionary collection
        /// initializer throws ArgumentException if two labels come back equal, and that would make
        /// the type's initialization fail. The discrete level type has no entry here: LevelTypes
        /// appends its label, and ConvertLevelTypeToLevel returns null for it.
        /// </summary>
        public static Dictionary<string, byte?> LevelTypeLookup = new Dictionary<string, byte?>()
        {
            { Translator.GetString("LevelTypeIdle"), (byte)BsLevel.Idle },
            { Translator.GetString("LevelTypeInterim"), (byte)BsLevel.Interim },
            { Translator.GetString("LevelTypeActive"), (byte)BsLevel.Active },
            { Translator.GetString("LevelTypeUser"), (byte)BsLevel.User },
        };

        /// <summary>
        /// Every call builds a new list of new configuration objects, so a caller can set Value on
        /// the entries without affecting any other caller. Each template getter in this region
        /// follows the same pattern, and GetDeviceConfigurationFromDbName calls all seven on every
        /// lookup.
        /// </summary>
        public static List<DeviceBsConfiguration> GetBsConfigurationTemplate()
        {
            // If this list goes straight to SaveConfigurations, the settings are written to the
            // device in this order, one at a time.
            var configurations = new List<DeviceBsConfiguration>()
            {
                new DeviceBsConfiguration("ConfigurationMinimumLevel","BsLevelMinimum",BsConfigType.LevelMinimum),
                new DeviceBsConfiguration("ConfigurationMaximumLevel","BsLevelMaximum",BsConfigType.LevelMaximum),
                new DeviceBsConfiguration("ConfigurationIdleLevel","BsLevelIdle",BsConfigType.LevelIdle),
                new DeviceBsConfiguration("ConfigurationInterimLevel","BsLevelInterim",BsConfigType.LevelInterim),
                new DeviceBsConfiguration("ConfigurationInterimLevelTime","BsLevelInterimTime",BsConfigType.LevelInterimTime),
                new DeviceBsConfiguration("ConfigurationActiveLevel","BsLevelActive",BsConfigType.LevelActive),
                new DeviceBsConfiguration("ConfigurationInitialLevel","BsLevelInitial",BsConfigType.LevelInitial),
                new DeviceBsConfiguration("ConfigurationInitialLevelTime","BsLevelInitialTime",BsConfigType.LevelInitialTime),
            };
            return configurations;
        }

        /// <summary>
        /// The NativeType of each entry is an LtConfigType, which SetConfiguration and
        /// ValidateConfiguration place into the Lt request commands.
        /// </summary>
        public static List<DeviceLtConfiguration> GetLtConfigurationTemplate()
        {
            var configurations = new List<DeviceLtConfiguration>()
            {
                new DeviceLtConfiguration("ConfigurationOutputType","LtOutputType",LtConfigType.OutputType),
                new DeviceLtConfiguration("ConfigurationOutputPwmFrequency", "LtOutputPwmFrequency", LtConfigType.OutputPwmFrequency),
                new DeviceLtConfiguration("ConfigurationOutputLevelMap","LtOutputLevelMap",LtConfigType.OutputLevelMap),
                new DeviceLtConfiguration("ConfigurationFadeInTime", "LtFadeTimeIn", LtConfigType.FadeTimeIn),
                new DeviceLtConfiguration("ConfigurationFadeOutTime", "LtFadeTimeOut", LtConfigType.FadeTimeOut),
            };
            return configurations;
        }

        /// <summary>
        /// Has the same shape as the Lt template, plus output voltage and frequency. Because the
        /// entries are DeviceLiConfiguration, the type checks in SetConfiguration and
        /// ValidateConfiguration route them to the Li commands and events.
        /// </summary>
        public static List<DeviceLiConfiguration> GetLiConfigurationTemplate()
        {
            var configurations = new List<DeviceLiConfiguration>()
            {
                new DeviceLiConfiguration("ConfigurationOutputType","LiOutputType",LiConfigType.OutputType),
                new DeviceLiConfiguration("ConfigurationOutputVoltage", "LiOutputVoltage", LiConfigType.OutputVoltage),
                new DeviceLiConfiguration("ConfigurationOutputFrequency", "LiOutputFrequency", LiConfigType.OutputFrequency),
                new DeviceLiConfiguration("ConfigurationOutputLevelMap","LiOutputLevelMap",LiConfigType.OutputLevelMap),
                new DeviceLiConfiguration("ConfigurationFadeInTime", "LiFadeTimeIn", LiConfigType.FadeTimeIn),
                new DeviceLiConfiguration("ConfigurationFadeOutTime", "LiFadeTimeOut", LiConfigType.FadeTimeOut),
            };
            return configurations;
        }

        /// <summary>
        /// Has three entries. This is the only template here with a slave address setting.
        /// </summary>
        public static List<DeviceDlConfiguration> GetDlConfigurationTemplate()
        {
            var configurations = new List<DeviceDlConfiguration>()
            {
                new DeviceDlConfiguration("ConfigurationOutputLevelMap", "DlOutputLevelMap", DlConfigType.OutputLevelMap),
                new DeviceDlConfiguration("ConfigurationFadeTime", "DlFadeTime", DlConfigType.FadeTime),
                new DeviceDlConfiguration("ConfigurationDaliSlaveAddress", "DlDaliSlaveAddress", DlConfigType.DaliSlaveAddress)
            };
            return configurations;
        }

        /// <summary>
        /// Sw is one of the three families QueryConfiguration can read back, so this list can be
        /// passed to LoadConfigurations.
        /// </summary>
        public static List<DeviceSwConfiguration> GetSwConfigurationTemplate()
        {
            var configurations = new List<DeviceSwConfiguration>()
            {
                new DeviceSwConfiguration("ConfigurationTargets", "SwTargets", SwConfigType.Targets),
                new DeviceSwConfiguration("ConfigurationLevels1", "SwLevels1", SwConfigType.Levels1),
                new DeviceSwConfiguration("ConfigurationLevels2", "SwLevels2", SwConfigType.Levels2),
                new DeviceSwConfiguration("ConfigurationScenes", "SwScenes", SwConfigType.Scenes),
                new DeviceSwConfiguration("ConfigurationTime", "SwTime", SwConfigType.Time),
            };
            return configurations;
        }

        /// <summary>
        /// QueryConfiguration can also read this family back, as it can Sw and Ms.
        /// </summary>
        public static List<DeviceLsConfiguration> GetLsConfigurationTemplate()
        {
            var configurations = new List<DeviceLsConfiguration>()
            {
                new DeviceLsConfiguration("ConfigurationEnabled","LsEnabled",LsConfigType.Enabled),
                new DeviceLsConfiguration("ConfigurationModel","LsModel",LsConfigType.Model),
                new DeviceLsConfiguration("ConfigurationReference","LsReference",LsConfigType.Reference),
                new DeviceLsConfiguration("ConfigurationZeroLevelTransitionThreshold","LsThreshold",LsConfigType.Threshold),
                new DeviceLsConfiguration("ConfigurationZeroLevelTransitionHysteresis","LsHysteresis",LsConfigType.Hysteresis),
                new DeviceLsConfiguration("ConfigurationAdjustmentInterval","LsInterval",LsConfigType.Interval),
                new DeviceLsConfiguration("ConfigurationTarget","LsTarget",LsConfigType.Target)
            };
            return configurations;
        }

        /// <summary>
        /// This is the last family GetDeviceConfigurationFromDbName searches, and the one
        /// QueryConfiguration falls back to by cast.
        /// </summary>
        public static List<DeviceMsConfiguration> GetMsConfigurationTemplate()
        {
            var configurations = new List<DeviceMsConfiguration>()
            {
                new DeviceMsConfiguration("ConfigurationEnabled","MsEnabled",MsConfigType.Enabled),
                new DeviceMsConfiguration("ConfigurationModel","MsModel",MsConfigType.Model),
                new DeviceMsConfiguration("ConfigurationSensitivity","MsSensitivity",MsConfigType.Sensitivity),
                new DeviceMsConfiguration("ConfigurationTarget", "MsTarget", MsConfigType.Target),
                new DeviceMsConfiguration("ConfigurationLevel", "MsLevel", MsConfigType.Level),
                new DeviceMsConfiguration("ConfigurationTime", "MsTime", MsConfigType.Time),
            };
            return configurations;
        }

        #endregion Template

        #region BsConfig

        /// <summary>
        /// Returns a new list on every get: the lookup's keys in the dictionary's enumeration
        /// order, then the discrete label. The discrete label is translated at each call, not at
        /// type initialization.
        /// </summary>
        public static IList<string> LevelTypes
        {
            get
            {
                return LevelTypeLookup.Keys.Concat(new List<string>()
                {
                    Translator.GetString("LevelTypeDiscrete"),
                }).ToList();
            }
        }

        public static string ConvertLevelToLevelType(byte level)
        {
            // Every level from 0 up to BsLevel.LevelMapIndexMax is reported as discrete. Only
            // codes above that bound are matched against the named levels. For example, a level
            // equal to LevelMapIndexMax gives the discrete label, and a level one above it must
            // equal one of the four BsLevel codes in the lookup.
            if (level <= (byte)BsLevel.LevelMapIndexMax)
            {
                return Translator.GetString("LevelTypeDiscrete");
            }
            else
            {
                // SingleOrDefault returns a default KeyValuePair when nothing matches, so an
                // unknown code above the bound yields a null label. It throws
                // InvalidOperationException if two entries share a code. The byte is lifted to
                // byte? for the comparison.
                return LevelTypeLookup.SingleOrDefault(x => x.Value == level).Key;
            }
        }

        /// <summary>
        /// Searches the pairs for a matching label. The discrete label is not a key, so the
        /// discrete label, an unknown label and null all return the default pair's null Value. A
        /// null result therefore does not show whether the label was discrete or unknown.
        /// </summary>
        public static byte? ConvertLevelTypeToLevel(string type)
        {
            return LevelTypeLookup.SingleOrDefault(x => x.Key == type).Value;
        }

        #endregion

        #region LtConfig

        /// <summary>
        /// Holds the codes for the light-output type. Code 0 belongs to the disabled label. This
        /// matters because the label-to-code converter returns 0 for a label it does not know.
        /// </summary>
        public static Dictionary<string, byte> LightOutputTypeLookup = new Dictionary<string, byte>()
        {
            { Translator.GetString("OutputTypeDisabled"), (byte)0 },
            { Translator.GetString("OutputTypePwmActiveHigh"), (byte)16 },
            { Translator.GetString("OutputTypePwmActiveLow"), (byte)17 },
            { Translator.GetString("OutputTypeLogicActiveHigh"), (byte)32 },
            { Translator.GetString("OutputTypeLogicActiveLow"), (byte)33 },
        };

        /// <summary>
        /// Holds level map codes 0 to 2. The Li and Dl families repeat the same three labels and
        /// codes in their own dictionaries.
        /// </summary>
        public static Dictionary<string, byte> LightOutputLevelMapTypeLookup = new Dictionary<string, byte>()
        {
            { Translator.GetString("OutputLevelMapTypeLinear"), (byte)0 },
            { Translator.GetString("OutputLevelMapTypeLogarithmic"), (byte)1 },
            { Translator.GetString("OutputLevelMapTypeSquare"), (byte)2 },
        };

        /// <summary>
        /// Returns a new list on each get, in the dictionary's enumeration order.
        /// </summary>
        public static IList<string> LightOutputTypes
        {
            get
            {
                return LightOutputTypeLookup.Keys.ToList();
            }
        }

        /// <summary>
        /// A code with no entry yields a null label, because SingleOrDefault returns the default
        /// pair.
        /// </summary>
        public static string ConvertLightOutputToLightOutputType(byte output)
        {
            return LightOutputTypeLookup.SingleOrDefault(x => x.Value == output).Key;
        }

        /// <summary>
        /// A label with no entry yields 0, the default byte, which is the disabled code. For
        /// example, ConvertLightOutputTypeToLightOutput("x") returns 0, and
        /// ConvertLightOutputToLightOutputType(0) then returns the disabled label.
        /// </summary>
        public static byte ConvertLightOutputTypeToLightOutput(string type)
        {
            return LightOutputTypeLookup.SingleOrDefault(x => x.Key == type).Value;
        }

        public static IList<string> LightOutputLevelMapTypes
        {
            get
            {
                return LightOutputLevelMapTypeLookup.Keys.ToList();
            }
        }

        /// <summary>
        /// Returns null for any code outside 0 to 2.
        /// </summary>
        public static string ConvertLightOutputLevelMapToLightOutputLevelMapType(byte outputLevelMap)
        {
            return LightOutputLevelMapTypeLookup.SingleOrDefault(x => x.Value == outputLevelMap).Key;
        }

        /// <summary>
        /// Returns 0, the linear code, for a label that is not a key.
        /// </summary>
        public static byte ConvertLightOutputLevelMapTypeToLightOutputLevelMap(string type)
        {
            return LightOutputLevelMapTypeLookup.SingleOrDefault(x => x.Key == type).Value;
        }

        #endregion

        #region LiConfig

        /// <summary>
        /// The light-interface codes differ from the Lt codes even for labels both tables share.
        /// For example, the PWM active-high label is 64 here but 16 in LightOutputTypeLookup, so
        /// always convert a code with the table of its own family. The same duplicate-label rule as
        /// LevelTypeLookup applies at initialization.
        /// </summary>
        public static Dictionary<string, byte> LightInterfaceOutputTypeLookup = new Dictionary<string, byte>()
        {
            { Translator.GetString("OutputTypeDisabled"), (byte)0 },
            { Translator.GetString("OutputTypeRelayOnly"), (byte)8 },
            { Translator.GetString("OutputTypeAnalogZeroTen"), (byte)16 },
            { Translator.GetString("OutputTypeAnalogOneTen"), (byte)32 },
            { Translator.GetString("OutputTypeLogicActiveHigh"), (byte)48 },
            { Translator.GetString("OutputTypeLogicActiveLow"), (byte)49 },
            { Translator.GetString("OutputTypePwmActiveHigh"), (byte)64 },
            { Translator.GetString("OutputTypePwmActiveLow"), (byte)65 },
        };

        /// <summary>
        /// Has the same labels and codes as the Lt level map table, but is a separate dictionary
        /// used only by the Li converters below.
        /// </summary>
        public static Dictionary<string, byte> LightInterfaceOutputLevelMapTypeLookup = new Dictionary<string, byte>()
        {
            { Translator.GetString("OutputLevelMapTypeLinear"), (byte)0 },
            { Translator.GetString("OutputLevelMapTypeLogarithmic"), (byte)1 },
            { Translator.GetString("OutputLevelMapTypeSquare"), (byte)2 },
        };

        /// <summary>
        /// Returns a new list on each get, in the dictionary's enumeration order.
        /// </summary>
        public static IList<string> LightInterfaceOutputTypes
        {
            get
            {
                return LightInterfaceOutputTypeLookup.Keys.ToList();
            }
        }

        /// <summary>
        /// A code with no entry yields a null label.
        /// </summary>
        public static string ConvertLightInterfaceOutputToLightInterfaceOutputType(byte output)
        {
            return LightInterfaceOutputTypeLookup.SingleOrDefault(x => x.Value == output).Key;
        }

        /// <summary>
        /// A label with no entry yields 0, which is the disabled code in this table as well. For
        /// example, an unknown label converts to 0 and back to the disabled label.
        /// </summary>
        public static byte ConvertLightInterfaceOutputTypeToLightInterfaceOutput(string type)
        {
            return LightInterfaceOutputTypeLookup.SingleOrDefault(x => x.Key == type).Value;
        }

        public static IList<string> LightInterfaceOutputLevelMapTypes
        {
            get
            {
                return LightInterfaceOutputLevelMapTypeLookup.Keys.ToList();
            }
        }

        /// <summary>
        /// Returns null for any code outside 0 to 2.
        /// </summary>
        public static string ConvertLightInterfaceOutputLevelMapToLightInterfaceOutputLevelMapType(byte outputLevelMap)
        {
            return LightInterfaceOutputLevelMapTypeLookup.SingleOrDefault(x => x.Value == outputLevelMap).Key;
        }

        /// <summary>
        /// Returns 0, the linear code, for a label that is not a key.
        /// </summary>
        public static byte ConvertLightInterfaceOutputLevelMapTypeToLightInterfaceOutputLevelMap(string type)
        {
            return LightInterfaceOutputLevelMapTypeLookup.SingleOrDefault(x => x.Key == type).Value;
        }

        #endregion

        #region DlConfig

        /// <summary>
        /// Holds the Dl level map codes, with the same content as the Lt and Li level map tables.
        /// </summary>
        public static Dictionary<string, byte> DaliLightInterfaceOutputLevelMapTypeLookup = new Dictionary<string, byte>()
        {
            { Translator.GetString("OutputLevelMapTypeLinear"), (byte)0 },
            { Translator.GetString("OutputLevelMapTypeLogarithmic"), (byte)1 },
            { Translator.GetString("OutputLevelMapTypeSquare"), (byte)2 },
        };

        /// <summary>
        /// Returns a new list on each get, in the dictionary's enumeration order.
        /// </summary>
        public static IList<string> DaliLightInterfaceOutputLevelMapTypes
        {
            get
            {
                return DaliLightInterfaceOutputLevelMapTypeLookup.Keys.ToList();
            }
        }

        /// <summary>
        /// Returns null for any code outside 0 to 2.
        /// </summary>
        public static string ConvertDaliLightInterfaceOutputLevelMapToDaliLightInterfaceOutputLevelMapType(byte outputLevelMap)
        {
            return DaliLightInterfaceOutputLevelMapTypeLookup.SingleOrDefault(x => x.Value == outputLevelMap).Key;
        }

        /// <summary>
        /// Returns 0, the linear code, for a label that is not a key.
        /// </summary>
        public static byte ConvertDaliLightInterfaceOutputLevelMapTypeToDaliLightInterfaceOutputLevelMap(string type)
        {
            return DaliLightInterfaceOutputLevelMapTypeLookup.SingleOrDefault(x => x.Key == type).Value;
        }

        #endregion

        #region LevelTypes

        /// <summary>
        /// Rebuilds LevelTypes and drops every entry equal to the interim label. The filter
        /// compares a translation fetched at each call with keys fetched at type initialization, so
        /// the interim entry is removed only when both return the same string.
        /// </summary>
        public static IList<string> LevelTypesWithoutInterim
        {
            get
            {
                return LevelTypes.Where(t => t != Translator.GetString("LevelTypeInterim")).ToList();
            }
        }

        #endregion

        #region LsConfig

        /// <summary>
        /// A SortedList keeps its entries ordered by code. So First() in the converters below is
        /// always the entry with the lowest code, 0x01, and Values enumerate in code order.
        /// </summary>
        public static SortedList<byte, string> LuminanceSensorModelTypeLookup { get; } = new SortedList<byte, string>()
        {
            { 0x01, "BH1721" },
            { 0x02, "APDS9306" },
        };

        /// <summary>
        /// This list is built once, from the lookup's values, at type initialization. Static
        /// initializers run in textual order, so this line must stay after
        /// LuminanceSensorModelTypeLookup: placed before it, the lookup would still be null and the
        /// List constructor would throw. Entries added to the lookup later do not appear in this
        /// list.
        /// </summary>
        public static List<string> LuminanceSensorModelTypes { get; } = new List<string>(LuminanceSensorModelTypeLookup.Values);

        /// <summary>
        /// Unlike the dictionary converters above, this never returns null. An unknown code falls
        /// back to the name of the lowest-code entry; for example, a model byte of 0x07 returns the
        /// name stored under 0x01.
        /// </summary>
        public static string ConvertLsModelToLsModelType(byte model)
        {
            var lss = LuminanceSensorModelTypeLookup.Where(x => x.Key == model);
            // Count() enumerates the filtered pairs. Because the keys are unique, the count is 0
            // or 1.
            if (lss.Count() > 0)
            {
                return lss.First().Value;
            }
            else
            {
                return LuminanceSensorModelTypeLookup.First().Value;
            }
        }

        /// <summary>
        /// Searches by name, with the same fallback: an unknown or null name returns 0x01. A round
        /// trip through both converters therefore turns any unknown code into 0x01.
        /// </summary>
        public static byte ConvertLsModelTypeToLsModel(string type)
        {
            var lss = LuminanceSensorModelTypeLookup.Where(x => x.Value == type);
            if (lss.Count() > 0)
            {
                return lss.First().Key;
            }
            else
            {
                return LuminanceSensorModelTypeLookup.First().Key;
            }
        }

        #endregion

        #region MsConfig

        /// <summary>
        /// Follows the same scheme as the luminance table, with codes 0x01 to 0x05. First() is
        /// again the 0x01 entry.
        /// </summary>
        public static SortedList<byte, string> MotionSensorModelTypeLookup { get; } = new SortedList<byte, string>()
        {
            { 0x01, "Active Low" },
            { 0x02, "Active High" },
            { 0x03, "PYD1788" },
            { 0x04, "EKMC1603111" },
            { 0x05, "VL53Lx" },
        };

        /// <summary>
        /// Built once, in code order. It must stay after MotionSensorModelTypeLookup for the same
        /// initialization-order reason as LuminanceSensorModelTypes.
        /// </summary>
        public static List<string> MotionSensorModelTypes { get; } = new List<string>(MotionSensorModelTypeLookup.Values);

        /// <summary>
        /// An unknown code returns the name of the 0x01 entry; for example, 0x06 is reported as the
        /// 0x01 model.
        /// </summary>
        public static string ConvertMsModelToMsModelType(byte model)
        {
            var mss = MotionSensorModelTypeLookup.Where(x => x.Key == model);
            if (mss.Count() > 0)
            {
                return mss.First().Value;
            }
            else
            {
                return MotionSensorModelTypeLookup.First().Value;
            }
        }

        /// <summary>
        /// An unknown or null name returns 0x01, the lowest code.
        /// </summary>
        public static byte ConvertMsModelTypeToMsModel(string type)
        {
            var mss = MotionSensorModelTypeLookup.Where(x => x.Value == type);
            if (mss.Count() > 0)
            {
                return mss.First().Key;
            }
            else
            {
                return MotionSensorModelTypeLookup.First().Key;
            }
        }

        #endregion

        #region General

        /// <summary>
        /// Searches the seven freshly built templates in the order Bs, Lt, Li, Dl, Sw, Ls, Ms and
        /// returns the first entry whose DbName matches. If a name appeared in two families, the
        /// earlier family would win. The result is a new template object, so setting its Value
        /// affects no other caller. Returns null if no family has the name, including when
        /// configurationName is null.
        /// </summary>
        public static DeviceConfiguration GetDeviceConfigurationFromDbName(string configurationName)
        {
            var bsConfigs = GetBsConfigurationTemplate();
            var ltConfigs = GetLtConfigurationTemplate();
            var liConfigs = GetLiConfigurationTemplate();
            var dlConfigs = GetDlConfigurationTemplate();
            var swConfigs = GetSwConfigurationTemplate();
            var lsConfigs = GetLsConfigurationTemplate();
            var msConfigs = GetMsConfigurationTemplate();

            // Within one family, SingleOrDefault throws InvalidOperationException if two entries
            // share the name. The null checks that follow stop searching once a family has
            // matched.
            DeviceConfiguration deviceConfiguration = bsConfigs.SingleOrDefault(x => x.DbName == configurationName);
            if (deviceConfiguration == null)
            {
                deviceConfiguration = ltConfigs.SingleOrDefault(x => x.DbName == configurationName);
            }
            if (deviceConfiguration == null)
            {
                deviceConfiguration = liConfigs.SingleOrDefault(x => x.DbName == configurationName);
            }
            if (deviceConfiguration == null)
            {
                deviceConfiguration = dlConfigs.SingleOrDefault(x => x.DbName == configurationName);
            }
            if (deviceConfiguration == null)
            {
                deviceConfiguration = swConfigs.SingleOrDefault(x => x.DbName == configurationName);
            }
            if (deviceConfiguration == null)
            {
                deviceConfiguration = lsConfigs.SingleOrDefault(x => x.DbName == configurationName);
            }
            if (deviceConfiguration == null)
            {
                deviceConfiguration = msConfigs.SingleOrDefault(x => x.DbName == configurationName);
            }

            return deviceConfiguration;
        }

        /// <summary>
        /// Number of attempts passed to every RequestResponseProcess in this class.
        /// </summary>
        private const int RetryCount = 5;
        /// <summary>
        /// In milliseconds. It is passed to RequestResponseProcess as its wait argument, and
        /// ValidateConfiguration also uses it as a fixed pause after sending, before it looks for a
        /// reply.
        /// </summary>
        private const int ValidateWaitTime = 500;
        /// <summary>
        /// In milliseconds. ValidateConfiguration keeps waiting this long after its 500 ms pause,
        /// so a validate reply counts only if it has arrived about 800 ms after the request was
        /// sent.
        /// </summary>
        private const int ValidateResponseTimeout = 300;

        /// <summary>
        /// Chooses a branch by runtime type, and every branch has the same shape. With
        /// checkResponse true, the request is built with its flag set to true, and the call awaits
        /// a RequestResponseProcess that listens on that family's set-response event. Otherwise the
        /// flag is false and only the send is awaited. A null configuration or any other type
        /// matches no branch, so the method returns without sending anything.
        /// </summary>
        public static async Task SetConfiguration(MeshSession meshSession, ushort address, DeviceConfiguration configuration, bool checkResponse)
        {
            if (configuration is DeviceBsConfiguration)
            {
                var nativeConfiguration = configuration as DeviceBsConfiguration;
                if (checkResponse)
                {
                    // The predicate accepts only a set response whose ConfigType equals the type
                    // sent, so a reply about another setting of the same family is not taken as
                    // this answer. The add and remove lambdas let the process attach itself to the
                    // event and detach from it. RetryCount and ValidateWaitTime are passed on
                    // unchanged.
                    await new RequestResponseProcess<BsConfigSetResponseCommand>(
                        meshSession,
                        new BsConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, true),
                        (session, handler) => session.BsConfigSetResponseReceived += handler,
                        (session, handler) => session.BsConfigSetResponseReceived -= handler,
                        response => response.ConfigType == nativeConfiguration.NativeType,
                        RetryCount,
                        ValidateWaitTime).NextAsync();
                }
                else
                {
                    // This await covers only the send. No response is listened for, and nothing
                    // here confirms the device applied the value.
                    await meshSession.SendCommandAsync(new BsConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, false));
                }
            }
            else if (configuration is DeviceLtConfiguration)
            {
                var nativeConfiguration = configuration as DeviceLtConfiguration;
                if (checkResponse)
                {
                    // The Lt branch uses the same request-response pattern, filtered on the
                    // LtConfigType sent.
                    await new RequestResponseProcess<LtConfigSetResponseCommand>(
                        meshSession,
                        new LtConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, true),
                        (session, handler) => session.LtConfigSetResponseReceived += handler,
                        (session, handler) => session.LtConfigSetResponseReceived -= handler,
                        response => response.ConfigType == nativeConfiguration.NativeType,
                        RetryCount,
                        ValidateWaitTime).NextAsync();
                }
                else
                {
                    await meshSession.SendCommandAsync(new LtConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, false));
                }
            }
            else if (configuration is DeviceLiConfiguration)
            {
                var nativeConfiguration = configuration as DeviceLiConfiguration;
                if (checkResponse)
                {
                    // The Li branch uses the same pattern, with the Li command and event.
                    await new RequestResponseProcess<LiConfigSetResponseCommand>(
                        meshSession,
                        new LiConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, true),
                        (session, handler) => session.LiConfigSetResponseReceived += handler,
                        (session, handler) => session.LiConfigSetResponseReceived -= handler,
                        response => response.ConfigType == nativeConfiguration.NativeType,
                        RetryCount,
                        ValidateWaitTime).NextAsync();
                }
                else
                {
                    await meshSession.SendCommandAsync(new LiConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, false));
                }
            }
            else if (configuration is DeviceDlConfiguration)
            {
                var nativeConfiguration = configuration as DeviceDlConfiguration;
                if (checkResponse)
                {
                    // The Dl branch uses the same pattern, with the Dl command and event.
                    await new RequestResponseProcess<DlConfigSetResponseCommand>(
                        meshSession,
                        new DlConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, true),
                        (session, handler) => session.DlConfigSetResponseReceived += handler,
                        (session, handler) => session.DlConfigSetResponseReceived -= handler,
                        response => response.ConfigType == nativeConfiguration.NativeType,
                        RetryCount,
                        ValidateWaitTime).NextAsync();
                }
                else
                {
                    await meshSession.SendCommandAsync(new DlConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, false));
                }
            }
            else if (configuration is DeviceSwConfiguration)
            {
                var nativeConfiguration = configuration as DeviceSwConfiguration;
                if (checkResponse)
                {
                    // The Sw branch uses the same pattern, with the Sw command and event.
                    await new RequestResponseProcess<SwConfigSetResponseCommand>(
                        meshSession,
                        new SwConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, true),
                        (session, handler) => session.SwConfigSetResponseReceived += handler,
                        (session, handler) => session.SwConfigSetResponseReceived -= handler,
                        response => response.ConfigType == nativeConfiguration.NativeType,
                        RetryCount,
                        ValidateWaitTime).NextAsync();
                }
                else
                {
                    await meshSession.SendCommandAsync(new SwConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, false));
                }
            }
            else if (configuration is DeviceLsConfiguration)
            {
                var nativeConfiguration = configuration as DeviceLsConfiguration;
                if (checkResponse)
                {
                    // The Ls branch uses the same pattern, with the Ls command and event.
                    await new RequestResponseProcess<LsConfigSetResponseCommand>(
                        meshSession,
                        new LsConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, true),
                        (session, handler) => session.LsConfigSetResponseReceived += handler,
                        (session, handler) => session.LsConfigSetResponseReceived -= handler,
                        response => response.ConfigType == nativeConfiguration.NativeType,
                        RetryCount,
                        ValidateWaitTime).NextAsync();
                }
                else
                {
                    await meshSession.SendCommandAsync(new LsConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, false));
                }
            }
            else if (configuration is DeviceMsConfiguration)
            {
                var nativeConfiguration = configuration as DeviceMsConfiguration;
                if (checkResponse)
                {
                    // The Ms branch uses the same pattern, with the Ms command and event.
                    await new RequestResponseProcess<MsConfigSetResponseCommand>(
                        meshSession,
                        new MsConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, true),
                        (session, handler) => session.MsConfigSetResponseReceived += handler,
                        (session, handler) => session.MsConfigSetResponseReceived -= handler,
                        response => response.ConfigType == nativeConfiguration.NativeType,
                        RetryCount,
                        ValidateWaitTime).NextAsync();
                }
                else
                {
                    await meshSession.SendCommandAsync(new MsConfigSetRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value, false));
                }
            }
        }

        /// <summary>
        /// Returns true when no validate response of the configuration's family arrives during the
        /// listening window, and false when one does. Each branch subscribes a local handler, sends
        /// the validate request with the native type and value, pauses for ValidateWaitTime, then
        /// waits up to ValidateResponseTimeout more. A null configuration or an unrecognized type
        /// sends nothing and returns false.
        /// </summary>
        public static async Task<bool> ValidateConfiguration(MeshSession meshSession, ushort address, DeviceConfiguration configuration)
        {
            if (configuration is DeviceBsConfiguration)
            {
                var nativeConfiguration = configuration as DeviceBsConfiguration;
                // The completion source turns the event into an awaitable task. A new one is made
                // on each call, so concurrent validations each have their own.
                var responseTcs = new TaskCompletionSource<BsConfigValidateResponseCommand>();
                void BsConfigValidateResponseReceivedHandler(object sender, ResponseReceivedEventArgs<BsConfigValidateResponseCommand> e)
                {
                    // TrySetResult keeps a second reply from throwing. The handler checks neither
                    // the address nor the config type, so any Bs validate response raised on this
                    // session during the window completes the task.
                    responseTcs.TrySetResult(e.Command);
                }
                // Subscribing before sending means a reply that comes back quickly is still
                // caught.
                meshSession.BsConfigValidateResponseReceived += BsConfigValidateResponseReceivedHandler;

                try
                {
                    await meshSession.SendCommandAsync(new BsConfigValidateRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value));
                    // The full pause runs even if the reply has already arrived, because the task
                    // is checked only after both waits. For example: a reply 200 ms after sending
                    // gives false, a reply at 650 ms also gives false, and no reply by about 800
                    // ms gives true.
                    await Task.Delay(ValidateWaitTime);

                    // WhenAny does not throw when the delay wins. It only ends the wait early if
                    // the reply task completes first.
                    await Task.WhenAny(responseTcs.Task, Task.Delay(ValidateResponseTimeout));

                    // IsCompleted becomes true once the handler has called TrySetResult.
                    if (responseTcs.Task.IsCompleted)
                    {
                        responseTcs.Task.Dispose();
                        return false;
                    }
                    return true;
                }
                finally
                {
                    // The finally removes the handler on every exit, including when
                    // SendCommandAsync throws, so the local function and its completion source do
                    // not stay attached to the session.
                    meshSession.BsConfigValidateResponseReceived -= BsConfigValidateResponseReceivedHandler;
                }
            }
            else if (configuration is DeviceLtConfiguration)
            {
                var nativeConfiguration = configuration as DeviceLtConfiguration;
                // The Lt branch repeats the Bs steps with the Lt command and event. Any Lt
                // validate response during the window makes the result false.
                var responseTcs = new TaskCompletionSource<LtConfigValidateResponseCommand>();
                void LtConfigValidateResponseReceivedHandler(object sender, ResponseReceivedEventArgs<LtConfigValidateResponseCommand> e)
                {
                    responseTcs.TrySetResult(e.Command);
                }
                meshSession.LtConfigValidateResponseReceived += LtConfigValidateResponseReceivedHandler;

                try
                {
                    await meshSession.SendCommandAsync(new LtConfigValidateRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value));
                    await Task.Delay(ValidateWaitTime);

                    await Task.WhenAny(responseTcs.Task, Task.Delay(ValidateResponseTimeout));

                    if (responseTcs.Task.IsCompleted)
                    {
                        responseTcs.Task.Dispose();
                        return false;
                    }
                    return true;
                }
                finally
                {
                    meshSession.LtConfigValidateResponseReceived -= LtConfigValidateResponseReceivedHandler;
                }
            }
            else if (configuration is DeviceLiConfiguration)
            {
                var nativeConfiguration = configuration as DeviceLiConfiguration;
                // The Li branch repeats the same steps with the Li command and event.
                var responseTcs = new TaskCompletionSource<LiConfigValidateResponseCommand>();
                void LiConfigValidateResponseReceivedHandler(object sender, ResponseReceivedEventArgs<LiConfigValidateResponseCommand> e)
                {
                    responseTcs.TrySetResult(e.Command);
                }
                meshSession.LiConfigValidateResponseReceived += LiConfigValidateResponseReceivedHandler;

                try
                {
                    await meshSession.SendCommandAsync(new LiConfigValidateRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value));
                    await Task.Delay(ValidateWaitTime);

                    await Task.WhenAny(responseTcs.Task, Task.Delay(ValidateResponseTimeout));

                    if (responseTcs.Task.IsCompleted)
                    {
                        responseTcs.Task.Dispose();
                        return false;
                    }
                    return true;
                }
                finally
                {
                    meshSession.LiConfigValidateResponseReceived -= LiConfigValidateResponseReceivedHandler;
                }
            }
            else if (configuration is DeviceDlConfiguration)
            {
                var nativeConfiguration = configuration as DeviceDlConfiguration;
                // The Dl branch repeats the same steps with the Dl command and event.
                var responseTcs = new TaskCompletionSource<DlConfigValidateResponseCommand>();
                void DlConfigValidateResponseReceivedHandler(object sender, ResponseReceivedEventArgs<DlConfigValidateResponseCommand> e)
                {
                    responseTcs.TrySetResult(e.Command);
                }
                meshSession.DlConfigValidateResponseReceived += DlConfigValidateResponseReceivedHandler;

                try
                {
                    await meshSession.SendCommandAsync(new DlConfigValidateRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value));
                    await Task.Delay(ValidateWaitTime);

                    await Task.WhenAny(responseTcs.Task, Task.Delay(ValidateResponseTimeout));

                    if (responseTcs.Task.IsCompleted)
                    {
                        responseTcs.Task.Dispose();
                        return false;
                    }
                    return true;
                }
                finally
                {
                    meshSession.DlConfigValidateResponseReceived -= DlConfigValidateResponseReceivedHandler;
                }
            }
            else if (configuration is DeviceSwConfiguration)
            {
                var nativeConfiguration = configuration as DeviceSwConfiguration;
                // The Sw branch repeats the same steps with the Sw command and event.
                var responseTcs = new TaskCompletionSource<SwConfigValidateResponseCommand>();
                void SwConfigValidateResponseReceivedHandler(object sender, ResponseReceivedEventArgs<SwConfigValidateResponseCommand> e)
                {
                    responseTcs.TrySetResult(e.Command);
                }
                meshSession.SwConfigValidateResponseReceived += SwConfigValidateResponseReceivedHandler;

                try
                {
                    await meshSession.SendCommandAsync(new SwConfigValidateRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value));
                    await Task.Delay(ValidateWaitTime);

                    await Task.WhenAny(responseTcs.Task, Task.Delay(ValidateResponseTimeout));

                    if (responseTcs.Task.IsCompleted)
                    {
                        responseTcs.Task.Dispose();
                        return false;
                    }
                    return true;
                }
                finally
                {
                    meshSession.SwConfigValidateResponseReceived -= SwConfigValidateResponseReceivedHandler;
                }
            }
            else if (configuration is DeviceLsConfiguration)
            {
                var nativeConfiguration = configuration as DeviceLsConfiguration;
                // The Ls branch repeats the same steps with the Ls command and event.
                var responseTcs = new TaskCompletionSource<LsConfigValidateResponseCommand>();
                void LsConfigValidateResponseReceivedHandler(object sender, ResponseReceivedEventArgs<LsConfigValidateResponseCommand> e)
                {
                    responseTcs.TrySetResult(e.Command);
                }
                meshSession.LsConfigValidateResponseReceived += LsConfigValidateResponseReceivedHandler;

                try
                {
                    await meshSession.SendCommandAsync(new LsConfigValidateRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value));
                    await Task.Delay(ValidateWaitTime);

                    await Task.WhenAny(responseTcs.Task, Task.Delay(ValidateResponseTimeout));

                    if (responseTcs.Task.IsCompleted)
                    {
                        responseTcs.Task.Dispose();
                        return false;
                    }
                    return true;
                }
                finally
                {
                    meshSession.LsConfigValidateResponseReceived -= LsConfigValidateResponseReceivedHandler;
                }
            }
            else if (configuration is DeviceMsConfiguration)
            {
                var nativeConfiguration = configuration as DeviceMsConfiguration;
                // The Ms branch repeats the same steps with the Ms command and event.
                var responseTcs = new TaskCompletionSource<MsConfigValidateResponseCommand>();
                void MsConfigValidateResponseReceivedHandler(object sender, ResponseReceivedEventArgs<MsConfigValidateResponseCommand> e)
                {
                    responseTcs.TrySetResult(e.Command);
                }
                meshSession.MsConfigValidateResponseReceived += MsConfigValidateResponseReceivedHandler;

                try
                {
                    await meshSession.SendCommandAsync(new MsConfigValidateRequestCommand(address, nativeConfiguration.NativeType, nativeConfiguration.Value));
                    await Task.Delay(ValidateWaitTime);

                    await Task.WhenAny(responseTcs.Task, Task.Delay(ValidateResponseTimeout));

                    if (responseTcs.Task.IsCompleted)
                    {
                        responseTcs.Task.Dispose();
                        return false;
                    }
                    return true;
                }
                finally
                {
                    meshSession.MsConfigValidateResponseReceived -= MsConfigValidateResponseReceivedHandler;
                }
            }
            // Reached only for a null configuration or a type that no branch handles.
            return false;
        }

        /// <summary>
        /// Queries each configuration of the switch and sensor panels from the device in turn,
        /// assigns the answer to its Value, mirrors it into DeviceConfigurations and returns the
        /// values read, for undo.
        /// </summary>
        public static async Task<Dictionary<DeviceConfiguration, uint>> LoadConfigurations(MeshSession meshSession, ZdbDevice device, IEnumerable<DeviceConfiguration> configurations)
        {
            // Keyed by the configuration objects themselves. Add throws ArgumentException if the
            // sequence yields an equal configuration twice. Each stored uint is a copy, so later
            // changes to configuration.Value leave it as it was read.
            var values = new Dictionary<DeviceConfiguration, uint>();
            try
            {
                foreach (var configuration in configurations)
                {
                    // Each query finishes before the next one starts. A configuration from any
                    // family other than Sw, Ls or Ms throws inside QueryConfiguration at its cast.
                    configuration.Value = await QueryConfiguration(meshSession, device.MeshAddress, configuration);
                    values.Add(configuration, configuration.Value);
                    // This only stages the row; the finally block saves it.
                    await StoreConfiguration(device, configuration);
                }
            }
            finally
            {
                // This runs even when a query throws, so rows staged for the configurations read
                // before the failure are still saved. The exception then propagates, and values is
                // not returned.
                await App.GetDbContext().SaveChangesAsync();
                App.GetDbContext().Preload();
            }
            return values;
        }

        /// <summary>
        /// Writes every configuration to the device, waiting for each reply, and mirrors it into
        /// DeviceConfigurations.
        /// </summary>
        public static async Task SaveConfigurations(MeshSession meshSession, ZdbDevice device, IEnumerable<DeviceConfiguration> configurations)
        {
            try
            {
                foreach (var configuration in configurations)
                {
                    // Each write waits for its matching set response before the next starts.
                    // Because the value is stored only after SetConfiguration returns, a write
                    // that throws leaves its own configuration unstaged, while earlier ones are
                    // saved by the finally. A configuration type SetConfiguration does not handle
                    // is sent nowhere but is still stored.
                    await SetConfiguration(meshSession, device.MeshAddress, configuration, true);
                    await StoreConfiguration(device, configuration);
                }
            }
            finally
            {
                // Saves whatever was staged, whether the loop finished or threw.
                await App.GetDbContext().SaveChangesAsync();
                App.GetDbContext().Preload();
            }
        }

        /// <summary>
        /// Inserts or updates one DeviceConfigurations row, identified by device id and DbName, and
        /// copies configuration.Value into it. It only stages the change in the context
        /// App.GetDbContext() returns; the callers LoadConfigurations and SaveConfigurations call
        /// SaveChangesAsync.
        /// </summary>
        private static async Task StoreConfiguration(ZdbDevice device, DeviceConfiguration configuration)
        {
            var dbContext = App.GetDbContext();
            var dbConfiguration = dbContext.DeviceConfigurations.FirstOrDefault(x => x.DeviceId == device.DeviceId && x.Name == configuration.DbName);
            if (dbConfiguration == null)
            {
                // Adds a new row when the device has none under this name.
                await dbContext.DeviceConfigurations.AddAsync(new ZdbDeviceConfiguration { DeviceId = device.DeviceId, Name = configuration.DbName, Value = configuration.Value });
            }
            else
            {
                // The existing row keeps its identity and only its Value changes. Update marks the
                // row as modified for the next save.
                dbConfiguration.Value = configuration.Value;
                dbContext.DeviceConfigurations.Update(dbConfiguration);
            }
        }

        /// <summary>
        /// Reads one setting back from the device for the Sw, Ls and Ms families. It sends a query
        /// request carrying only the native type, awaits a RequestResponseProcess whose filter
        /// accepts only a query response for that same type, and returns that response's
        /// ConfigValue.
        /// </summary>
        private static async Task<uint> QueryConfiguration(MeshSession meshSession, ushort address, DeviceConfiguration configuration)
        {
            if (configuration is DeviceSwConfiguration swConfiguration)
            {
                var process = new RequestResponseProcess<SwConfigQueryResponseCommand>(
                    meshSession,
                    new SwConfigQueryRequestCommand(address, swConfiguration.NativeType),
                    (session, handler) => session.SwConfigQueryResponseReceived += handler,
                    (session, handler) => session.SwConfigQueryResponseReceived -= handler,
                    response => response.ConfigType == swConfiguration.NativeType,
                    RetryCount,
                    ValidateWaitTime);
                // RetryCount and ValidateWaitTime are passed on as in SetConfiguration.
                await process.NextAsync();
                // ResponseCommand is read only after NextAsync completes, so it is the response
                // that passed the type filter.
                return process.ResponseCommand.ConfigValue;
            }
            if (configuration is DeviceLsConfiguration lsConfiguration)
            {
                var process = new RequestResponseProcess<LsConfigQueryResponseCommand>(
                    meshSession,
                    new LsConfigQueryRequestCommand(address, lsConfiguration.NativeType),
                    (session, handler) => session.LsConfigQueryResponseReceived += handler,
                    (session, handler) => session.LsConfigQueryResponseReceived -= handler,
                    response => response.ConfigType == lsConfiguration.NativeType,
                    RetryCount,
                    ValidateWaitTime);
                await process.NextAsync();
                // Returns the Ls value the same way as the Sw branch.
                return process.ResponseCommand.ConfigValue;
            }
            // Anything that is not Sw or Ls is cast to Ms. A configuration of another family, such
            // as Bs, throws InvalidCastException here. A null configuration passes the cast and
            // throws NullReferenceException when NativeType is read below.
            var msConfiguration = (DeviceMsConfiguration)configuration;
            var msProcess = new RequestResponseProcess<MsConfigQueryResponseCommand>(
                meshSession,
                new MsConfigQueryRequestCommand(address, msConfiguration.NativeType),
                (session, handler) => session.MsConfigQueryResponseReceived += handler,
                (session, handler) => session.MsConfigQueryResponseReceived -= handler,
                response => response.ConfigType == msConfiguration.NativeType,
                RetryCount,
                ValidateWaitTime);
            await msProcess.NextAsync();
            // Returns the Ms value the same way as the Sw and Ls branches.
            return msProcess.ResponseCommand.ConfigValue;
        }

        #endregion
    }
}
