using System;
using System.Collections.Generic;
using System.Linq;

namespace com.alrilix.tokencontroller
{
	/**
	 * Helper class to determine language preferences.
	 * 
	 * See {@link http://developer.android.com/guide/topics/resources/multilingual-support.html} for further details.
	 * 
	 */
	internal class LanguageSelection
	{
		/// <summary>
		/// Pairs each chosen available language with the preferred language that selected it.
		/// </summary>
		public class StringSetInfo
		{
			public string ForPreferredLanguage { get; private set; }
			public string AvailableLanguage { get; private set; }

			public StringSetInfo(string forPreferredLanguage, string availableLanguage)
			{
				ForPreferredLanguage = forPreferredLanguage;
				AvailableLanguage = availableLanguage;
			}
		}

		/**
		 * Sorts available languages in the order of the language preferences
		 * of the device the app is running on.
		 * 
		 * Preferences language are generally encoded in the format "language ( "_" locale comp. )+[_script]", 
		 * e.g. "de_DE" (that is German&Germany) or "zh_Hans" (that is Chinese&simplified Chinese script).
		 * 
		 * Available languages build the basis of the output. The following algorithm uses 
		 * preferred languages to determine which available languages to select and how they are ordered.
		 * If some preferred language components are not supported (no available language for it) the selection
		 * can also fall back to a more general language.
		 * 
		 * Steps:
		 * 1. select all available language that matches a preferred language (fullspec)
		 * 2. select all available language that begin with a preferred language (unspec tails supported)
		 * 3. select all available language that matches the first component of the preferred language,
		 *    for some languages also the same language from a different country
		 * 4. after all preferred languages, select all available language with the same first component
		 * 
		 * @param preferredLanguages an array (sorted according to preference) of specific languages as well as their abbrevations, e.g. de_DE and de
		 * @param availableLanguages an array of available languages, that is available language components. Can contain specific languages as well as their abbrevations, e.g. de_DE and de
		 */
		public static IEnumerable<StringSetInfo> GetSortedAvailableLanguages(IEnumerable<string> preferredLanguages, IEnumerable<string> availableLanguages)
		{
			// Results are yielded lazily and may repeat the same available language under several
			// steps or preferences; callers take what they need, e.g. the first.
			foreach (var preferredLanguage in preferredLanguages)
			{
				var preferredLanguageNormalized = NormalizeLanguage(preferredLanguage);
				var preferredLanguageNormalizedShort = ExtractFirstLanguageComponentOnly(preferredLanguageNormalized);

				// step 1: full component match
                foreach (var language in availableLanguages.Where(al
					=> al == preferredLanguageNormalized))
                    yield return new StringSetInfo(preferredLanguage, language);

				// step 2: (sub)language component match, if fullspec exists then fullspec matches first -- partial supported
				foreach (var language in availableLanguages.Where(al
					 => ExtractFirstLanguageComponentOnly(al) == preferredLanguageNormalized))

                    yield return new StringSetInfo(preferredLanguage, language);

				// step 3a: try elimination of preferredLanguage components, from right to left
				{
					// Drops the region: preferred de_at selects available de.
					foreach (var language in availableLanguages.Where(al
					 => al == preferredLanguageNormalizedShort))

                        yield return new StringSetInfo(preferredLanguage, language);
				}

				// Only for languages listed here may another country's variant stand in during the
				// per-preference pass, e.g. en_us selecting en_gb.
				if (languagesWithInterchangeableDetails.Contains(preferredLanguageNormalizedShort))
				{
					// step 3b: try same language from different country
					foreach (var language in availableLanguages.Where(al
					 => ExtractFirstLanguageComponentOnly(al) == preferredLanguageNormalizedShort))

						yield return new StringSetInfo(preferredLanguage, language);
				}
			}

			// step 4: same language from any country, for all preferred languages
			foreach (var preferredLanguage in preferredLanguages)
            {
				// Runs after every preference is tried, so a regional fallback never outranks a
				// later preference's exact match.
				var preferredLanguageNormalized = NormalizeLanguage(preferredLanguage);
				var preferredLanguageNormalizedShort = ExtractFirstLanguageComponentOnly(preferredLanguageNormalized);


				foreach (var language in availableLanguages.Where(al
					 => ExtractFirstLanguageComponentOnly(al) == preferredLanguageNormalizedShort))
					yield return new StringSetInfo(preferredLanguage, language);
			}

		}

		/**
		 * Normalizes a language to lower case, at most two "_"-separated components
		 * and the Chinese scripts mapped to countries.
		 * Ex: zh-Hans-CN becomes zh_cn
		 * Ex: zh-Hant becomes zh_tw
		 */
		private static string NormalizeLanguage(string language)
		{
			// Script codes are mapped to countries before truncation so zh_hans_cn keeps its
			// script as zh_cn rather than becoming zh_hans.
			language = language.ToLowerInvariant().Replace('-', '_');
			language = language.Replace("zh_hans", "zh_cn");
			language = language.Replace("zh_hant", "zh_tw");
			language = language.Replace("zh_chs", "zh_cn");
			language = language.Replace("zh_cht", "zh_tw");
			// Keeps only the first two components, e.g. sr_latn_rs becomes sr_latn.
			return string.Join("_", language.Split('_').Take(2).ToArray<string>());
		}

		private static string ExtractFirstLanguageComponentOnly(string language)
		{
			// Returns the whole string when it has no underscore.
			return language.Split(new[] { '_' })[0];
		}

		/// <summary>
		/// Languages whose regional variants count as interchangeable in the per-preference pass.
		/// </summary>
		private static HashSet<string> languagesWithInterchangeableDetails = new HashSet<string> { "en" };
	}

}
