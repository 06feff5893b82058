/*
 * Looks up localized strings in the embedded AppResources set, using a culture chosen from the
 * stored language setting, and exposes them to XAML through a markup extension. Until Init runs,
 * lookups use the invariant culture.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using Syrivan.Smart.Services;
using Plugin.Multilingual;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Syrivan.Smart.Localization
{
	[ContentProperty("Text")]
	public class TranslateExtension : IMarkupExtension
	{
		public string Text { get; set; }

		public object ProvideValue(IServiceProvider serviceProvider)
		{
			// A null Text gives an empty string, so the lookup never receives a null key.
			if (Text == null)
				return string.Empty;

			return Translator.GetString(Text);
		}
	}

	public static class Translator
	{
		private const string ResourceId = "Syrivan.Smart.Localization.AppResources";
		/// <summary>
		/// Lazy delays building the ResourceManager until the first lookup.
		/// </summary>
		private static readonly Lazy<ResourceManager> resMgr = new Lazy<ResourceManager>(() =>
		{
			return new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly);
		});
		private static CultureInfo culture = CultureInfo.InvariantCulture;

		public static void Init()
		{
			// Each listed name maps to its two-letter culture; any other value, including null,
			// falls back to the device culture.
			switch (SettingsStorageService.Language)
			{
				case "Deutsch":
					culture = new CultureInfo("de");
					break;
				case "English":
					culture = new CultureInfo("en");
					break;
				case "Español":
					culture = new CultureInfo("es");
					break;
				case "Français":
					culture = new CultureInfo("fr");
					break;
				case "Italiano":
					culture = new CultureInfo("it");
					break;
				case "한국어":
					culture = new CultureInfo("ko");
					break;
				default:
					culture = CrossMultilingual.Current.CurrentCultureInfo;
					break;
			}
		}

		public static string GetString(string key)
		{
			var value = resMgr.Value.GetString(key, culture);
			// A missing entry returns the key itself, so an untranslated "StatusMessageLoading"
			// shows as that text.
			if (value == null)
				value = key;
			return value;
		}

		public static string GetFormattedString(string key, params object[] arguments)
		{
			// A missing key becomes the format string itself.
			return string.Format(GetString(key), arguments);
		}
	}
}
