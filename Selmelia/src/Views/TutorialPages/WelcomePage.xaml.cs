/*
 * Code-behind for a tutorial page that lets the user pick an interface language from a combo box.
 * The constructor fills the box with language items whose Tag holds a culture-style code. It then
 * preselects one from the system's UI culture and formatting culture through a chain of matchers:
 * exact tags, a table of mapped variants, then bare language codes, with English as the fallback.
 * A choice is applied only when the drop-down closes or Enter is pressed: the tag is checked as a
 * CultureInfo, stored in the user settings, passed to the localization manager, and a confirmation
 * text is animated. The matchers share one piece of state, the combo box's Items and SelectedItem,
 * so the items must exist before detection runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Utilities;
using System.Windows.Input;

namespace Selmelia.Views.TutorialPages
{
    public partial class WelcomePage : UserControl
    {
        /// <summary>
        /// Order matters here: the box must be filled before the search helper and detection run,
        /// because detection can only select a tag that is already in Items. Detection only moves
        /// the selection. It does not save or apply a language, which happens only in
        /// TryApplyLanguageSelection.
        /// </summary>
        public WelcomePage()
        {
            // InitializeComponent must come first because it creates cmbLanguage and
            // LanguageSavedText from the XAML, and every later call uses them.
            this.InitializeComponent();
            PopulateLanguages();
            // LanguageComboBoxSearch.Enable is handed the box after its items exist and before the
            // detected selection replaces the first-item default.
            LanguageComboBoxSearch.Enable(cmbLanguage);
            DetectAndSelectSystemLanguage();
            
            this.Loaded += WelcomePage_Loaded;
        }

        /// <summary>
        /// Adds one ComboBoxItem per language, ordered by English name. Content is the visible
        /// label, which is the native name where that differs from English. Tag is the code that
        /// the matchers compare and the settings store. Most tags are bare language codes, but some
        /// carry a region (en-US, fr-FR, zh-TW) or a script (mni-Mtei). Every entry must be a
        /// ComboBoxItem, because each matcher's foreach casts every item to that type.
        /// </summary>
        private void PopulateLanguages()
        {
            // Afrikaans
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Afrikaans", Tag = "af" });

            // Akan
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Akan", Tag = "ak" });

            // Albanian
            var albanianItem = new ComboBoxItem { Content = "Shqip", Tag = "sq" };
            // Sets the attached TextSearch.Text, so the searchable text of this item becomes
            // 'Albanian Shqip' instead of the Content alone. WPF's built-in text search matches
            // from the start of that string, so the English name leads it. Items whose Content is
            // already an English name, like Afrikaans, skip this call and are searched by their
            // Content.
            TextSearch.SetText(albanianItem, "Albanian Shqip");
            cmbLanguage.Items.Add(albanianItem);

            // Amharic
            var amharicItem = new ComboBoxItem { Content = "አማርኛ", Tag = "am" };
            TextSearch.SetText(amharicItem, "Amharic አማርኛ");
            cmbLanguage.Items.Add(amharicItem);

            // Arabic
            var arabicItem = new ComboBoxItem { Content = "العربية", Tag = "ar" };
            TextSearch.SetText(arabicItem, "Arabic العربية");
            cmbLanguage.Items.Add(arabicItem);

            // Armenian
            var armenianItem = new ComboBoxItem { Content = "Հայերեն", Tag = "hy" };
            TextSearch.SetText(armenianItem, "Armenian Հայերեն");
            cmbLanguage.Items.Add(armenianItem);

            // Assamese
            var assameseItem = new ComboBoxItem { Content = "অসমীয়া", Tag = "as" };
            TextSearch.SetText(assameseItem, "Assamese অসমীয়া");
            cmbLanguage.Items.Add(assameseItem);

            // Aymara
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Aymara", Tag = "ay" });

            // Azerbaijani
            var azerbaijaniItem = new ComboBoxItem { Content = "Azərbaycan dili", Tag = "az" };
            TextSearch.SetText(azerbaijaniItem, "Azerbaijani Azərbaycan dili");
            cmbLanguage.Items.Add(azerbaijaniItem);

            // Bambara
            var bambaraItem = new ComboBoxItem { Content = "Bamanankan", Tag = "bm" };
            TextSearch.SetText(bambaraItem, "Bambara Bamanankan");
            cmbLanguage.Items.Add(bambaraItem);

            // Basque
            var basqueItem = new ComboBoxItem { Content = "Euskara", Tag = "eu" };
            TextSearch.SetText(basqueItem, "Basque Euskara");
            cmbLanguage.Items.Add(basqueItem);

            // Belarusian
            var belarusianItem = new ComboBoxItem { Content = "Беларуская", Tag = "be" };
            TextSearch.SetText(belarusianItem, "Belarusian Беларуская");
            cmbLanguage.Items.Add(belarusianItem);

            // Bengali
            var bengaliItem = new ComboBoxItem { Content = "বাংলা", Tag = "bn" };
            TextSearch.SetText(bengaliItem, "Bengali বাংলা");
            cmbLanguage.Items.Add(bengaliItem);

            // Bhojpuri
            var bhojpuriItem = new ComboBoxItem { Content = "भोजपुरी", Tag = "bho" };
            // Three-letter tags such as 'bho' can be selected only by a culture whose name, or
            // whose language code before the first hyphen, is exactly these letters.
            TextSearch.SetText(bhojpuriItem, "Bhojpuri भोजपुरी");
            cmbLanguage.Items.Add(bhojpuriItem);

            // Bosnian
            var bosnianItem = new ComboBoxItem { Content = "Bosanski", Tag = "bs" };
            TextSearch.SetText(bosnianItem, "Bosnian Bosanski");
            cmbLanguage.Items.Add(bosnianItem);

            // Bulgarian
            var bulgarianItem = new ComboBoxItem { Content = "Български", Tag = "bg" };
            TextSearch.SetText(bulgarianItem, "Bulgarian Български");
            cmbLanguage.Items.Add(bulgarianItem);

            // Catalan
            var catalanItem = new ComboBoxItem { Content = "Català", Tag = "ca" };
            TextSearch.SetText(catalanItem, "Catalan Català");
            cmbLanguage.Items.Add(catalanItem);

            // Cebuano
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Cebuano", Tag = "ceb" });

            // Central Kurdish
            var ckbItem = new ComboBoxItem { Content = "کوردی", Tag = "ckb" };
            // 'ckb' and the later 'ku' share no prefix, so a language code of 'ku' reaches only
            // the Kurdish item and never this one.
            TextSearch.SetText(ckbItem, "Central Kurdish کوردی");
            cmbLanguage.Items.Add(ckbItem);

            // Chichewa
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Chichewa", Tag = "ny" });

            // Chinese Simplified
            var zhCNItem = new ComboBoxItem { Content = "中文 (简体)", Tag = "zh-CN" };
            // The two Chinese items differ only in the script word in parentheses, so the English
            // words Simplified and Traditional at the start of the search text are what tell them
            // apart.
            TextSearch.SetText(zhCNItem, "Chinese Simplified 中文 (简体)");
            cmbLanguage.Items.Add(zhCNItem);

            // Chinese Traditional
            var zhTWItem = new ComboBoxItem { Content = "中文 (繁體)", Tag = "zh-TW" };
            TextSearch.SetText(zhTWItem, "Chinese Traditional 中文 (繁體)");
            cmbLanguage.Items.Add(zhTWItem);

            // Corsican
            var corsicanItem = new ComboBoxItem { Content = "Corsu", Tag = "co" };
            TextSearch.SetText(corsicanItem, "Corsican Corsu");
            cmbLanguage.Items.Add(corsicanItem);

            // Croatian
            var croatianItem = new ComboBoxItem { Content = "Hrvatski", Tag = "hr" };
            TextSearch.SetText(croatianItem, "Croatian Hrvatski");
            cmbLanguage.Items.Add(croatianItem);

            // Czech
            var czechItem = new ComboBoxItem { Content = "Čeština", Tag = "cs" };
            TextSearch.SetText(czechItem, "Czech Čeština");
            cmbLanguage.Items.Add(czechItem);

            // Danish
            var danishItem = new ComboBoxItem { Content = "Dansk", Tag = "da" };
            TextSearch.SetText(danishItem, "Danish Dansk");
            cmbLanguage.Items.Add(danishItem);

            // Dhivehi
            var dhivehiItem = new ComboBoxItem { Content = "ދިވެހި", Tag = "dv" };
            TextSearch.SetText(dhivehiItem, "Dhivehi ދިވެހި");
            cmbLanguage.Items.Add(dhivehiItem);

            // Dogri
            var dogriItem = new ComboBoxItem { Content = "डोगरी", Tag = "doi" };
            TextSearch.SetText(dogriItem, "Dogri डोगरी");
            cmbLanguage.Items.Add(dogriItem);

            // Dutch
            var dutchItem = new ComboBoxItem { Content = "Nederlands", Tag = "nl" };
            TextSearch.SetText(dutchItem, "Dutch Nederlands");
            cmbLanguage.Items.Add(dutchItem);

            // English
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "English", Tag = "en-US" });

            // Esperanto
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Esperanto", Tag = "eo" });

            // Estonian
            var estonianItem = new ComboBoxItem { Content = "Eesti", Tag = "et" };
            TextSearch.SetText(estonianItem, "Estonian Eesti");
            cmbLanguage.Items.Add(estonianItem);

            // Ewe
            var eweItem = new ComboBoxItem { Content = "Eʋegbe", Tag = "ee" };
            TextSearch.SetText(eweItem, "Ewe Eʋegbe");
            cmbLanguage.Items.Add(eweItem);

            // Fijian
            var fijianItem = new ComboBoxItem { Content = "Na Vosa Vakaviti", Tag = "fj" };
            TextSearch.SetText(fijianItem, "Fijian Na Vosa Vakaviti");
            cmbLanguage.Items.Add(fijianItem);

            // Filipino
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Filipino", Tag = "tl" });

            // Finnish
            var finnishItem = new ComboBoxItem { Content = "Suomi", Tag = "fi" };
            TextSearch.SetText(finnishItem, "Finnish Suomi");
            cmbLanguage.Items.Add(finnishItem);

            // French
            var frenchItem = new ComboBoxItem { Content = "Français", Tag = "fr-FR" };
            // Tagged 'fr-FR' rather than 'fr', so a culture named just 'fr' cannot match it
            // exactly. The special-case table maps 'fr', 'fr-CA', 'fr-BE' and 'fr-CH' here, and
            // the language-only matcher also reaches it through the 'fr' prefix.
            TextSearch.SetText(frenchItem, "French Français");
            cmbLanguage.Items.Add(frenchItem);

            // Frisian
            var frisianItem = new ComboBoxItem { Content = "Frysk", Tag = "fy" };
            TextSearch.SetText(frisianItem, "Frisian Frysk");
            cmbLanguage.Items.Add(frisianItem);

            // Galician
            var galicianItem = new ComboBoxItem { Content = "Galego", Tag = "gl" };
            TextSearch.SetText(galicianItem, "Galician Galego");
            cmbLanguage.Items.Add(galicianItem);

            // Georgian
            var georgianItem = new ComboBoxItem { Content = "ქართული", Tag = "ka" };
            TextSearch.SetText(georgianItem, "Georgian ქართული");
            cmbLanguage.Items.Add(georgianItem);

            // German
            var germanItem = new ComboBoxItem { Content = "Deutsch", Tag = "de-DE" };
            // Like French, German carries a region tag. 'de', 'de-AT', 'de-CH' and 'de-LI' are
            // sent here by the special-case table, and other 'de-' cultures arrive through that
            // table's prefix fallback.
            TextSearch.SetText(germanItem, "German Deutsch");
            cmbLanguage.Items.Add(germanItem);

            // Greek
            var greekItem = new ComboBoxItem { Content = "Ελληνικά", Tag = "el" };
            TextSearch.SetText(greekItem, "Greek Ελληνικά");
            cmbLanguage.Items.Add(greekItem);

            // Guarani
            var guaraniItem = new ComboBoxItem { Content = "Avañe'ẽ", Tag = "gn" };
            TextSearch.SetText(guaraniItem, "Guarani Avañe'ẽ");
            cmbLanguage.Items.Add(guaraniItem);

            // Gujarati
            var gujaratiItem = new ComboBoxItem { Content = "ગુજરાતી", Tag = "gu" };
            TextSearch.SetText(gujaratiItem, "Gujarati ગુજરાતી");
            cmbLanguage.Items.Add(gujaratiItem);

            // Haitian Creole
            var haitianCreoleItem = new ComboBoxItem { Content = "Kreyòl ayisyen", Tag = "ht" };
            TextSearch.SetText(haitianCreoleItem, "Haitian Creole Kreyòl ayisyen");
            cmbLanguage.Items.Add(haitianCreoleItem);

            // Hausa
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Hausa", Tag = "ha" });

            // Hawaiian
            var hawaiianItem = new ComboBoxItem { Content = "ʻŌlelo Hawaiʻi", Tag = "haw" };
            TextSearch.SetText(hawaiianItem, "Hawaiian ʻŌlelo Hawaiʻi");
            cmbLanguage.Items.Add(hawaiianItem);

            // Hebrew
            var hebrewItem = new ComboBoxItem { Content = "עברית", Tag = "he" };
            TextSearch.SetText(hebrewItem, "Hebrew עברית");
            cmbLanguage.Items.Add(hebrewItem);

            // Hindi
            var hindiItem = new ComboBoxItem { Content = "हिन्दी", Tag = "hi" };
            TextSearch.SetText(hindiItem, "Hindi हिन्दी");
            cmbLanguage.Items.Add(hindiItem);

            // Hmong
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Hmong", Tag = "hmn" });

            // Hungarian
            var hungarianItem = new ComboBoxItem { Content = "Magyar", Tag = "hu" };
            TextSearch.SetText(hungarianItem, "Hungarian Magyar");
            cmbLanguage.Items.Add(hungarianItem);

            // Icelandic
            var icelandicItem = new ComboBoxItem { Content = "Íslenska", Tag = "is" };
            TextSearch.SetText(icelandicItem, "Icelandic Íslenska");
            cmbLanguage.Items.Add(icelandicItem);

            // Igbo
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Igbo", Tag = "ig" });

            // Ilocano
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Ilocano", Tag = "ilo" });

            // Indonesian
            var indonesianItem = new ComboBoxItem { Content = "Bahasa Indonesia", Tag = "id" };
            TextSearch.SetText(indonesianItem, "Indonesian Bahasa Indonesia");
            cmbLanguage.Items.Add(indonesianItem);

            // Irish
            var irishItem = new ComboBoxItem { Content = "Gaeilge", Tag = "ga" };
            TextSearch.SetText(irishItem, "Irish Gaeilge");
            cmbLanguage.Items.Add(irishItem);

            // Italian
            var italianItem = new ComboBoxItem { Content = "Italiano", Tag = "it-IT" };
            // Italian is region-tagged but has no table entry, so a culture like 'it-CH' misses
            // the exact and special-case steps. The language-only step then selects this item by
            // comparing 'it'.
            TextSearch.SetText(italianItem, "Italian Italiano");
            cmbLanguage.Items.Add(italianItem);

            // Japanese
            var japaneseItem = new ComboBoxItem { Content = "日本語", Tag = "ja-JP" };
            TextSearch.SetText(japaneseItem, "Japanese 日本語");
            cmbLanguage.Items.Add(japaneseItem);

            // Javanese
            var javaneseItem = new ComboBoxItem { Content = "Basa Jawa", Tag = "jw" };
            TextSearch.SetText(javaneseItem, "Javanese Basa Jawa");
            cmbLanguage.Items.Add(javaneseItem);

            // Kannada
            var kannadaItem = new ComboBoxItem { Content = "ಕನ್ನಡ", Tag = "kn" };
            TextSearch.SetText(kannadaItem, "Kannada ಕನ್ನಡ");
            cmbLanguage.Items.Add(kannadaItem);

            // Kazakh
            var kazakhItem = new ComboBoxItem { Content = "Қазақ тілі", Tag = "kk" };
            TextSearch.SetText(kazakhItem, "Kazakh Қазақ тілі");
            cmbLanguage.Items.Add(kazakhItem);

            // Khmer
            var khmerItem = new ComboBoxItem { Content = "ខ្មែរ", Tag = "km" };
            TextSearch.SetText(khmerItem, "Khmer ខ្មែរ");
            cmbLanguage.Items.Add(khmerItem);

            // Kinyarwanda
            var kinyarwandaItem = new ComboBoxItem { Content = "Ikinyarwanda", Tag = "rw" };
            TextSearch.SetText(kinyarwandaItem, "Kinyarwanda Ikinyarwanda");
            cmbLanguage.Items.Add(kinyarwandaItem);

            // Konkani
            var konkaniItem = new ComboBoxItem { Content = "कोंकणी", Tag = "gom" };
            TextSearch.SetText(konkaniItem, "Konkani कोंकणी");
            cmbLanguage.Items.Add(konkaniItem);

            // Korean
            var koreanItem = new ComboBoxItem { Content = "한국어", Tag = "ko-KR" };
            TextSearch.SetText(koreanItem, "Korean 한국어");
            cmbLanguage.Items.Add(koreanItem);

            // Krio
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Krio", Tag = "kri" });

            // Kurdish
            var kurdishItem = new ComboBoxItem { Content = "Kurdî", Tag = "ku" };
            TextSearch.SetText(kurdishItem, "Kurdish Kurdî");
            cmbLanguage.Items.Add(kurdishItem);

            // Kyrgyz
            var kyrgyzItem = new ComboBoxItem { Content = "Кыргызча", Tag = "ky" };
            TextSearch.SetText(kyrgyzItem, "Kyrgyz Кыргызча");
            cmbLanguage.Items.Add(kyrgyzItem);

            // Lao
            var laoItem = new ComboBoxItem { Content = "ລາວ", Tag = "lo" };
            TextSearch.SetText(laoItem, "Lao ລາວ");
            cmbLanguage.Items.Add(laoItem);

            // Latin
            var latinItem = new ComboBoxItem { Content = "Latina", Tag = "la" };
            TextSearch.SetText(latinItem, "Latin Latina");
            cmbLanguage.Items.Add(latinItem);

            // Latvian
            var latvianItem = new ComboBoxItem { Content = "Latviešu", Tag = "lv" };
            TextSearch.SetText(latvianItem, "Latvian Latviešu");
            cmbLanguage.Items.Add(latvianItem);

            // Lingala
            var lingalaItem = new ComboBoxItem { Content = "Lingála", Tag = "ln" };
            TextSearch.SetText(lingalaItem, "Lingala Lingála");
            cmbLanguage.Items.Add(lingalaItem);

            // Lithuanian
            var lithuanianItem = new ComboBoxItem { Content = "Lietuvių", Tag = "lt" };
            TextSearch.SetText(lithuanianItem, "Lithuanian Lietuvių");
            cmbLanguage.Items.Add(lithuanianItem);

            // Luganda
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Luganda", Tag = "lg" });

            // Luxembourgish
            var luxembourgishItem = new ComboBoxItem { Content = "Lëtzebuergesch", Tag = "lb" };
            TextSearch.SetText(luxembourgishItem, "Luxembourgish Lëtzebuergesch");
            cmbLanguage.Items.Add(luxembourgishItem);

            // Macedonian
            var macedonianItem = new ComboBoxItem { Content = "Македонски", Tag = "mk" };
            TextSearch.SetText(macedonianItem, "Macedonian Македонски");
            cmbLanguage.Items.Add(macedonianItem);

            // Maithili
            var maithiliItem = new ComboBoxItem { Content = "मैथिली", Tag = "mai" };
            TextSearch.SetText(maithiliItem, "Maithili मैथिली");
            cmbLanguage.Items.Add(maithiliItem);

            // Malagasy
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Malagasy", Tag = "mg" });

            // Malay
            var malayItem = new ComboBoxItem { Content = "Bahasa Melayu", Tag = "ms" };
            TextSearch.SetText(malayItem, "Malay Bahasa Melayu");
            cmbLanguage.Items.Add(malayItem);

            // Malayalam
            var malayalamItem = new ComboBoxItem { Content = "മലയാളം", Tag = "ml" };
            TextSearch.SetText(malayalamItem, "Malayalam മലയാളം");
            cmbLanguage.Items.Add(malayalamItem);

            // Maltese
            var malteseItem = new ComboBoxItem { Content = "Malti", Tag = "mt" };
            TextSearch.SetText(malteseItem, "Maltese Malti");
            cmbLanguage.Items.Add(malteseItem);

            // Maori
            var maoriItem = new ComboBoxItem { Content = "Te Reo Māori", Tag = "mi" };
            TextSearch.SetText(maoriItem, "Maori Te Reo Māori");
            cmbLanguage.Items.Add(maoriItem);

            // Marathi
            var marathiItem = new ComboBoxItem { Content = "मराठी", Tag = "mr" };
            TextSearch.SetText(marathiItem, "Marathi मराठी");
            cmbLanguage.Items.Add(marathiItem);

            // Meitei (Manipuri)
            var meiteiItem = new ComboBoxItem { Content = "ꯃꯩꯇꯩ ꯂꯣꯟ", Tag = "mni-Mtei" };
            // The script subtag stays in the tag. The language-only matcher compares just 'mni',
            // the part before the hyphen.
            TextSearch.SetText(meiteiItem, "Meitei (Manipuri) ꯃꯩꯇꯩ ꯂꯣꯟ");
            cmbLanguage.Items.Add(meiteiItem);

            // Mizo
            var mizoItem = new ComboBoxItem { Content = "Mizo ṭawng", Tag = "lus" };
            // Mizo's Content already starts with 'Mizo', so the word appears twice in its search
            // text. This keeps the same English-name-then-native-name shape as the other items.
            TextSearch.SetText(mizoItem, "Mizo Mizo ṭawng");
            cmbLanguage.Items.Add(mizoItem);

            // Mongolian
            var mongolianItem = new ComboBoxItem { Content = "Монгол", Tag = "mn" };
            TextSearch.SetText(mongolianItem, "Mongolian Монгол");
            cmbLanguage.Items.Add(mongolianItem);

            // Myanmar
            var myanmarItem = new ComboBoxItem { Content = "မြန်မာ", Tag = "my" };
            TextSearch.SetText(myanmarItem, "Myanmar မြန်မာ");
            cmbLanguage.Items.Add(myanmarItem);

            // Nepali
            var nepaliItem = new ComboBoxItem { Content = "नेपाली", Tag = "ne" };
            TextSearch.SetText(nepaliItem, "Nepali नेपाली");
            cmbLanguage.Items.Add(nepaliItem);

            // Northern Sotho
            var nsoItem = new ComboBoxItem { Content = "Sesotho sa Leboa", Tag = "nso" };
            TextSearch.SetText(nsoItem, "Northern Sotho Sesotho sa Leboa");
            cmbLanguage.Items.Add(nsoItem);

            // Norwegian
            var norwegianItem = new ComboBoxItem { Content = "Norsk", Tag = "no" };
            TextSearch.SetText(norwegianItem, "Norwegian Norsk");
            cmbLanguage.Items.Add(norwegianItem);

            // Odia
            var odiaItem = new ComboBoxItem { Content = "ଓଡ଼ିଆ", Tag = "or" };
            TextSearch.SetText(odiaItem, "Odia ଓଡ଼ିଆ");
            cmbLanguage.Items.Add(odiaItem);

            // Oromo
            var oromoItem = new ComboBoxItem { Content = "Afaan Oromoo", Tag = "om" };
            TextSearch.SetText(oromoItem, "Oromo Afaan Oromoo");
            cmbLanguage.Items.Add(oromoItem);

            // Pashto
            var pashtoItem = new ComboBoxItem { Content = "پښتو", Tag = "ps" };
            TextSearch.SetText(pashtoItem, "Pashto پښتو");
            cmbLanguage.Items.Add(pashtoItem);

            // Persian
            var persianItem = new ComboBoxItem { Content = "فارسی", Tag = "fa" };
            TextSearch.SetText(persianItem, "Persian فارسی");
            cmbLanguage.Items.Add(persianItem);

            // Polish
            var polishItem = new ComboBoxItem { Content = "Polski", Tag = "pl" };
            TextSearch.SetText(polishItem, "Polish Polski");
            cmbLanguage.Items.Add(polishItem);

            // Portuguese (Brazil)
            var ptBrItem = new ComboBoxItem { Content = "Português (Brasil)", Tag = "pt-BR" };
            // Both Portuguese items start with 'Portuguese' in their search text, and the region
            // word after it separates them. In list order 'pt-BR' comes first, which decides the
            // language-only match for 'pt'.
            TextSearch.SetText(ptBrItem, "Portuguese Brazil Português (Brasil)");
            cmbLanguage.Items.Add(ptBrItem);

            // Portuguese (Portugal)
            var ptPtItem = new ComboBoxItem { Content = "Português (Portugal)", Tag = "pt-PT" };
            TextSearch.SetText(ptPtItem, "Portuguese Portugal Português (Portugal)");
            cmbLanguage.Items.Add(ptPtItem);

            // Punjabi
            var punjabiItem = new ComboBoxItem { Content = "ਪੰਜਾਬੀ", Tag = "pa" };
            TextSearch.SetText(punjabiItem, "Punjabi ਪੰਜਾਬੀ");
            cmbLanguage.Items.Add(punjabiItem);

            // Quechua
            var quechuaItem = new ComboBoxItem { Content = "Runasimi", Tag = "qu" };
            TextSearch.SetText(quechuaItem, "Quechua Runasimi");
            cmbLanguage.Items.Add(quechuaItem);

            // Romanian
            var romanianItem = new ComboBoxItem { Content = "Română", Tag = "ro" };
            TextSearch.SetText(romanianItem, "Romanian Română");
            cmbLanguage.Items.Add(romanianItem);

            // Russian
            var russianItem = new ComboBoxItem { Content = "Русский", Tag = "ru-RU" };
            TextSearch.SetText(russianItem, "Russian Русский");
            cmbLanguage.Items.Add(russianItem);

            // Samoan
            var samoanItem = new ComboBoxItem { Content = "Gagana fa'a Sāmoa", Tag = "sm" };
            TextSearch.SetText(samoanItem, "Samoan Gagana fa'a Sāmoa");
            cmbLanguage.Items.Add(samoanItem);

            // Sanskrit
            var sanskritItem = new ComboBoxItem { Content = "संस्कृत", Tag = "sa" };
            TextSearch.SetText(sanskritItem, "Sanskrit संस्कृत");
            cmbLanguage.Items.Add(sanskritItem);

            // Scottish Gaelic
            var gdItem = new ComboBoxItem { Content = "Gàidhlig", Tag = "gd" };
            TextSearch.SetText(gdItem, "Scottish Gaelic Gàidhlig");
            cmbLanguage.Items.Add(gdItem);

            // Serbian
            var serbianItem = new ComboBoxItem { Content = "Српски", Tag = "sr" };
            TextSearch.SetText(serbianItem, "Serbian Српски");
            cmbLanguage.Items.Add(serbianItem);

            // Shona
            var shonaItem = new ComboBoxItem { Content = "chiShona", Tag = "sn" };
            TextSearch.SetText(shonaItem, "Shona chiShona");
            cmbLanguage.Items.Add(shonaItem);

            // Sindhi
            var sindhiItem = new ComboBoxItem { Content = "سنڌي", Tag = "sd" };
            TextSearch.SetText(sindhiItem, "Sindhi سنڌي");
            cmbLanguage.Items.Add(sindhiItem);

            // Sinhala
            var sinhalaItem = new ComboBoxItem { Content = "සිංහල", Tag = "si" };
            TextSearch.SetText(sinhalaItem, "Sinhala සිංහල");
            cmbLanguage.Items.Add(sinhalaItem);

            // Slovak
            var slovakItem = new ComboBoxItem { Content = "Slovenčina", Tag = "sk" };
            TextSearch.SetText(slovakItem, "Slovak Slovenčina");
            cmbLanguage.Items.Add(slovakItem);

            // Slovenian
            var slovenianItem = new ComboBoxItem { Content = "Slovenščina", Tag = "sl" };
            TextSearch.SetText(slovenianItem, "Slovenian Slovenščina");
            cmbLanguage.Items.Add(slovenianItem);

            // Somali
            var somaliItem = new ComboBoxItem { Content = "Soomaali", Tag = "so" };
            TextSearch.SetText(somaliItem, "Somali Soomaali");
            cmbLanguage.Items.Add(somaliItem);

            // Sotho
            var sothoItem = new ComboBoxItem { Content = "Sesotho", Tag = "st" };
            TextSearch.SetText(sothoItem, "Sotho Sesotho");
            cmbLanguage.Items.Add(sothoItem);

            // Spanish
            var spanishItem = new ComboBoxItem { Content = "Español", Tag = "es-ES" };
            // Target of six special-case keys ('es', 'es-MX', 'es-AR', 'es-CL', 'es-CO', 'es-US').
            // Other 'es-' cultures also land here through the table's prefix fallback.
            TextSearch.SetText(spanishItem, "Spanish Español");
            cmbLanguage.Items.Add(spanishItem);

            // Sundanese
            var sundaneseItem = new ComboBoxItem { Content = "Basa Sunda", Tag = "su" };
            TextSearch.SetText(sundaneseItem, "Sundanese Basa Sunda");
            cmbLanguage.Items.Add(sundaneseItem);

            // Swahili
            var swahiliItem = new ComboBoxItem { Content = "Kiswahili", Tag = "sw" };
            TextSearch.SetText(swahiliItem, "Swahili Kiswahili");
            cmbLanguage.Items.Add(swahiliItem);

            // Swedish
            var swedishItem = new ComboBoxItem { Content = "Svenska", Tag = "sv" };
            TextSearch.SetText(swedishItem, "Swedish Svenska");
            cmbLanguage.Items.Add(swedishItem);

            // Tajik
            var tajikItem = new ComboBoxItem { Content = "Тоҷикӣ", Tag = "tg" };
            TextSearch.SetText(tajikItem, "Tajik Тоҷикӣ");
            cmbLanguage.Items.Add(tajikItem);

            // Tamil
            var tamilItem = new ComboBoxItem { Content = "தமிழ்", Tag = "ta" };
            TextSearch.SetText(tamilItem, "Tamil தமிழ்");
            cmbLanguage.Items.Add(tamilItem);

            // Tatar
            var tatarItem = new ComboBoxItem { Content = "Татар", Tag = "tt" };
            TextSearch.SetText(tatarItem, "Tatar Татар");
            cmbLanguage.Items.Add(tatarItem);

            // Telugu
            var teluguItem = new ComboBoxItem { Content = "తెలుగు", Tag = "te" };
            TextSearch.SetText(teluguItem, "Telugu తెలుగు");
            cmbLanguage.Items.Add(teluguItem);

            // Thai
            var thaiItem = new ComboBoxItem { Content = "ไทย", Tag = "th" };
            TextSearch.SetText(thaiItem, "Thai ไทย");
            cmbLanguage.Items.Add(thaiItem);

            // Tigrinya
            var tigrinyaItem = new ComboBoxItem { Content = "ትግርኛ", Tag = "ti" };
            TextSearch.SetText(tigrinyaItem, "Tigrinya ትግርኛ");
            cmbLanguage.Items.Add(tigrinyaItem);

            // Tongan
            var tonganItem = new ComboBoxItem { Content = "Lea fakatonga", Tag = "to" };
            TextSearch.SetText(tonganItem, "Tongan Lea fakatonga");
            cmbLanguage.Items.Add(tonganItem);

            // Tsonga
            var tsItem = new ComboBoxItem { Content = "Xitsonga", Tag = "ts" };
            TextSearch.SetText(tsItem, "Tsonga Xitsonga");
            cmbLanguage.Items.Add(tsItem);

            // Turkish
            var turkishItem = new ComboBoxItem { Content = "Türkçe", Tag = "tr" };
            TextSearch.SetText(turkishItem, "Turkish Türkçe");
            cmbLanguage.Items.Add(turkishItem);

            // Turkmen
            var turkmenItem = new ComboBoxItem { Content = "Türkmen dili", Tag = "tk" };
            TextSearch.SetText(turkmenItem, "Turkmen Türkmen dili");
            cmbLanguage.Items.Add(turkmenItem);

            // Ukrainian
            var ukrainianItem = new ComboBoxItem { Content = "Українська", Tag = "uk" };
            TextSearch.SetText(ukrainianItem, "Ukrainian Українська");
            cmbLanguage.Items.Add(ukrainianItem);

            // Urdu
            var urduItem = new ComboBoxItem { Content = "اردو", Tag = "ur" };
            TextSearch.SetText(urduItem, "Urdu اردو");
            cmbLanguage.Items.Add(urduItem);

            // Uyghur
            var uyghurItem = new ComboBoxItem { Content = "ئۇيغۇرچە", Tag = "ug" };
            TextSearch.SetText(uyghurItem, "Uyghur ئۇيغۇرچە");
            cmbLanguage.Items.Add(uyghurItem);

            // Uzbek
            var uzbekItem = new ComboBoxItem { Content = "Oʻzbek tili", Tag = "uz" };
            TextSearch.SetText(uzbekItem, "Uzbek Oʻzbek tili");
            cmbLanguage.Items.Add(uzbekItem);

            // Vietnamese
            var vietnameseItem = new ComboBoxItem { Content = "Tiếng Việt", Tag = "vi" };
            TextSearch.SetText(vietnameseItem, "Vietnamese Tiếng Việt");
            cmbLanguage.Items.Add(vietnameseItem);

            // Welsh
            var welshItem = new ComboBoxItem { Content = "Cymraeg", Tag = "cy" };
            TextSearch.SetText(welshItem, "Welsh Cymraeg");
            cmbLanguage.Items.Add(welshItem);

            // Wolof
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Wolof", Tag = "wo" });

            // Xhosa
            var xhosaItem = new ComboBoxItem { Content = "isiXhosa", Tag = "xh" };
            TextSearch.SetText(xhosaItem, "Xhosa isiXhosa");
            cmbLanguage.Items.Add(xhosaItem);

            // Yiddish
            var yiddishItem = new ComboBoxItem { Content = "ייִדיש", Tag = "yi" };
            TextSearch.SetText(yiddishItem, "Yiddish ייִדיש");
            cmbLanguage.Items.Add(yiddishItem);

            // Yoruba
            var yorubaItem = new ComboBoxItem { Content = "Yorùbá", Tag = "yo" };
            TextSearch.SetText(yorubaItem, "Yoruba Yorùbá");
            cmbLanguage.Items.Add(yorubaItem);

            // Zulu
            var zuluItem = new ComboBoxItem { Content = "isiZulu", Tag = "zu" };
            TextSearch.SetText(zuluItem, "Zulu isiZulu");
            cmbLanguage.Items.Add(zuluItem);

            // Select the first item
            cmbLanguage.SelectedIndex = 0;
        }

        /// <summary>
        /// Tries the matchers in a fixed order and stops at the first one that selects an item,
        /// because || short-circuits. The order is: exact tag for the UI culture, exact tag for the
        /// formatting culture, then the table and the bare language code for the UI culture, then
        /// the same two for the formatting culture. So an exact formatting-culture hit beats a
        /// mapped UI-culture hit: UI 'en-GB' with CurrentCulture 'de-DE' selects German. With UI
        /// 'pt-AO', neither the table nor the prefix test finds it, so the language-only step picks
        /// 'pt-BR'.
        /// </summary>
        private void DetectAndSelectSystemLanguage()
        {
            // Any exception from reading the cultures or from a matcher lands in the catch, and
            // English is selected instead of the constructor failing. One example is an item in
            // Items that is not a ComboBoxItem, which fails the foreach cast.
            try
            {
                // Get the system's UI culture
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                var uiCulture = System.Globalization.CultureInfo.CurrentUICulture;
                
                // First try to find an exact match with the system culture
                bool foundLanguage = TrySelectLanguageByExactMatch(uiCulture.Name) || 
                                     TrySelectLanguageByExactMatch(culture.Name) ||
                                     
                                     // If no exact match, try the special cases for languages with multiple
                                     // variants, then match by language (ignoring region)
                                     TrySelectLanguageBySpecialCases(uiCulture.Name) ||
                                     TrySelectLanguageByLanguageOnly(uiCulture.TwoLetterISOLanguageName) || 
                                     TrySelectLanguageBySpecialCases(culture.Name) ||
                                     TrySelectLanguageByLanguageOnly(culture.TwoLetterISOLanguageName);
                
                // If no match was found, default to English
                if (!foundLanguage)
                {
                    // Reached when every matcher returned false. A failed matcher leaves
                    // SelectedItem unchanged, so without this call the first item set by
                    // PopulateLanguages would stay selected.
                    SetDefaultEnglishLanguage();
                }
            }
            catch (Exception)
            {
                // If anything goes wrong during detection, fall back to English
                SetDefaultEnglishLanguage();
            }
        }
        
        /// <summary>
        /// Compares each item's full Tag with the culture name using a case-insensitive ordinal
        /// comparison and selects the first equal one. For example, 'EN-us' matches 'en-US', but
        /// 'en-GB' matches nothing because no item carries that tag. An empty name never matches,
        /// since items with empty tags are skipped.
        /// </summary>
        private bool TrySelectLanguageByExactMatch(string cultureName)
        {
            foreach (ComboBoxItem item in cmbLanguage.Items)
            {
                // 'as string' yields null for a missing or non-string Tag, and the IsNullOrEmpty
                // check below skips such items.
                string tag = item.Tag as string;
                if (!string.IsNullOrEmpty(tag) && string.Equals(tag, cultureName, StringComparison.OrdinalIgnoreCase))
                {
                    cmbLanguage.SelectedItem = item;
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Compares the part of each tag before its first hyphen with the given code and selects
        /// the first item, in list order, that agrees. When items share a prefix, list order
        /// decides: 'zh' selects 'zh-CN' before 'zh-TW', and 'pt' selects 'pt-BR' before 'pt-PT'.
        /// For example, 'he-IL' gives the code 'he', which reaches the Hebrew item.
        /// </summary>
        private bool TrySelectLanguageByLanguageOnly(string languageCode)
        {
            // Null or empty input returns false before any item is examined, so the selection is
            // untouched.
            if (string.IsNullOrEmpty(languageCode))
                return false;
                
            foreach (ComboBoxItem item in cmbLanguage.Items)
            {
                string tag = item.Tag as string;
                if (!string.IsNullOrEmpty(tag))
                {
                    // Split returns at least one element. For a tag with no hyphen, such as 'he',
                    // parts[0] is the whole tag, while 'mni-Mtei' yields 'mni'.
                    string[] parts = tag.Split('-');
                    if (parts.Length > 0 && string.Equals(parts[0], languageCode, StringComparison.OrdinalIgnoreCase))
                    {
                        cmbLanguage.SelectedItem = item;
                        return true;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Maps culture names that have no item of their own onto one of the region-tagged items,
        /// in two steps. First it looks the name up directly in the table. If that fails, it takes
        /// the first table key that begins with the culture's language code and a hyphen, and
        /// selects that key's target. For example, 'es-PE' is not a key, but 'es' prefixes 'es-MX'
        /// and others, all mapping to 'es-ES'. The table is rebuilt on every call.
        /// </summary>
        private bool TrySelectLanguageBySpecialCases(string cultureName)
        {
            // Empty input returns before the table is built or the name is split.
            if (string.IsNullOrEmpty(cultureName))
                return false;
                
            // Handle special cases
            var specialCases = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Chinese variations
                { "zh-Hans", "zh-CN" },        // Simplified Chinese
                { "zh-CHS", "zh-CN" },         // Chinese Simplified
                { "zh-SG", "zh-CN" },          // Singapore Chinese
                { "zh-CHT", "zh-TW" },         // Chinese Traditional
                { "zh-Hant", "zh-TW" },        // Traditional Chinese
                { "zh-HK", "zh-TW" },          // Hong Kong Chinese
                { "zh-MO", "zh-TW" },          // Macau Chinese
                
                // Portuguese variations
                { "pt", "pt-PT" },             // Default Portuguese to Portugal
                
                // English variations
                { "en-GB", "en-US" },          // British to US
                { "en-CA", "en-US" },          // Canadian to US
                { "en-AU", "en-US" },          // Australian to US
                { "en-NZ", "en-US" },          // New Zealand to US
                { "en-IE", "en-US" },          // Irish to US
                { "en", "en-US" },             // Default English to US
                
                // Spanish variations
                { "es-MX", "es-ES" },          // Mexican to Spain
                { "es-AR", "es-ES" },          // Argentinian to Spain
                { "es-CL", "es-ES" },          // Chilean to Spain
                { "es-CO", "es-ES" },          // Colombian to Spain
                { "es-US", "es-ES" },          // US Spanish to Spain
                { "es", "es-ES" },             // Default Spanish to Spain
                
                // French variations
                { "fr-CA", "fr-FR" },          // Canadian to France
                { "fr-BE", "fr-FR" },          // Belgian to France
                { "fr-CH", "fr-FR" },          // Swiss to France
                { "fr", "fr-FR" },             // Default French to France
                
                // German variations
                { "de-AT", "de-DE" },          // Austrian to Germany
                { "de-CH", "de-DE" },          // Swiss to Germany
                { "de-LI", "de-DE" },          // Liechtenstein to Germany
                { "de", "de-DE" }              // Default German to Germany
            };
            
            // Check for a special case match
            string specialCase;
            // The dictionary uses a case-insensitive comparer, so 'ZH-HK' finds the 'zh-HK' entry
            // and 'PT' finds 'pt'.
            if (specialCases.TryGetValue(cultureName, out specialCase))
            {
                // A direct hit returns whatever SelectLanguageByTag reports, without trying the
                // prefix loop. Every target in the table ('zh-CN', 'zh-TW', 'pt-PT', 'en-US',
                // 'es-ES', 'fr-FR', 'de-DE') is a tag that PopulateLanguages adds, so a hit
                // selects an item.
                return SelectLanguageByTag(specialCase);
            }
            
            // Check for partial matches (like "zh-" for Chinese variants)
            string languageCode = cultureName.Split('-')[0].ToLower();
            // Keys without a hyphen, such as 'pt' or 'en', never pass the test below. So 'pt-AO'
            // finds no prefix key and falls through to the language-only matcher, while 'en-IN'
            // does find 'en-' keys and maps to 'en-US'.
            foreach (var kvp in specialCases)
            {
                if (kvp.Key.StartsWith(languageCode + "-", StringComparison.OrdinalIgnoreCase))
                {
                    // Returns on the first matching key. For the 'zh' prefix, keys point to both
                    // Chinese items, so which one is chosen depends on the order in which the
                    // dictionary enumerates its keys.
                    return SelectLanguageByTag(kvp.Value);
                }
            }
            
            // Neither a direct entry nor a key with this language prefix exists. For 'it-CH', for
            // example, the chain moves on to the language-only step.
            return false;
        }
        
        /// <summary>
        /// Uses the same case-insensitive whole-tag comparison as TrySelectLanguageByExactMatch. It
        /// selects the targets produced by the special-case table and returns false if no item
        /// carries the tag.
        /// </summary>
        private bool SelectLanguageByTag(string tag)
        {
            foreach (ComboBoxItem item in cmbLanguage.Items)
            {
                string itemTag = item.Tag as string;
                if (!string.IsNullOrEmpty(itemTag) && string.Equals(itemTag, tag, StringComparison.OrdinalIgnoreCase))
                {
                    cmbLanguage.SelectedItem = item;
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Selects the item tagged exactly 'en-US', using a case-sensitive ordinal ==, unlike the
        /// case-insensitive matchers. The first-item step below acts only if nothing is selected
        /// after that search, and it leaves any existing selection alone.
        /// </summary>
        private void SetDefaultEnglishLanguage()
        {
            // Find and select English as the default
            foreach (ComboBoxItem item in cmbLanguage.Items)
            {
                if ((item.Tag as string) == "en-US")
                {
                    cmbLanguage.SelectedItem = item;
                    // break stops at the first English item, so later items with the same tag are
                    // never considered.
                    break;
                }
            }
            
            // If English not found, select the first item
            if (cmbLanguage.SelectedItem == null && cmbLanguage.Items.Count > 0)
            {
                cmbLanguage.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Applies whatever is selected each time the drop-down closes: after picking a new item,
        /// reselecting the same one, or dismissing the list. Every close writes the settings and
        /// calls SetLanguage again.
        /// </summary>
        private void cmbLanguage_DropDownClosed(object sender, EventArgs e)
        {
            TryApplyLanguageSelection();
        }

        /// <summary>
        /// Enter is taken in the preview phase and marked handled, so the combo box's own Enter
        /// handling never runs. If the list is open, closing it raises DropDownClosed, which
        /// applies the selection. If it is closed, the selection is applied directly. Either way,
        /// one Enter press applies the selection once, and other keys pass through untouched.
        /// </summary>
        private void cmbLanguage_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (cmbLanguage.IsDropDownOpen)
                {
                    cmbLanguage.IsDropDownOpen = false;
                }
                else
                {
                    TryApplyLanguageSelection();
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs its steps in a fixed order: resolve the tag, check it as a culture, persist it,
        /// switch the live language, then show the confirmation. The check comes first so that a
        /// tag .NET cannot resolve is never stored as the preference. If nothing is selected, or
        /// the selection is not a ComboBoxItem, the method does nothing.
        /// </summary>
        private void TryApplyLanguageSelection()
        {
            if (cmbLanguage.SelectedItem is ComboBoxItem selectedItem)
            {
                string languageTag = selectedItem.Tag as string;
                // An item with no tag is treated as English rather than ignored, so the save and
                // switch below still run.
                if (string.IsNullOrEmpty(languageTag))
                {
                    languageTag = "en-US";
                }

                // The generic catch at the end swallows any other exception from loading or saving
                // settings, from SetLanguage or from the animations. Steps already done stay done:
                // if SetLanguage throws, the new preference has still been saved.
                try
                {
                    // The CultureInfo is built only to test the tag and is then discarded. For a
                    // name it cannot resolve, the constructor throws CultureNotFoundException,
                    // which the first catch turns into an English fallback.
                    _ = new System.Globalization.CultureInfo(languageTag);

                    // Save the preference
                    var settings = UserSettings.LoadSettings();
                    // Only PreferredLanguage is changed on the loaded settings object before it is
                    // written back. The save comes before SetLanguage, so the stored preference is
                    // updated even if the live switch then fails.
                    settings.PreferredLanguage = languageTag;
                    UserSettings.SaveSettings(settings);

                    // Change the language immediately
                    LocalizationManager.Instance.SetLanguage(languageTag);

                    // Show confirmation message with fade-in and fade-out animation
                    var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.5));
                    // fadeIn runs opacity from 0 to 1 over 0.5 s. fadeOut runs from 1 to 0 over
                    // 0.5 s after a 2 s BeginTime delay, so its fade spans 2.0 s to 2.5 s from
                    // when it is started.
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.5))
                    {
                        BeginTime = TimeSpan.FromSeconds(2) // Wait 2 seconds before starting fade out
                    };
                    
                    LanguageSavedText.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                    LanguageSavedText.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                }
                catch (System.Globalization.CultureNotFoundException)
                {
                    // If the culture isn't supported, default to English
                    var settings = UserSettings.LoadSettings();
                    // Writes en-US both to the settings and to the live language, so a rejected
                    // tag is replaced by English rather than leaving the previous preference. No
                    // confirmation text is animated on this path.
                    settings.PreferredLanguage = "en-US";
                    UserSettings.SaveSettings(settings);
                    LocalizationManager.Instance.SetLanguage("en-US");
                }
                catch (Exception)
                {
                    // Ignore any other errors so the application doesn't crash
                }
            }
        }

        private void WelcomePage_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void StartIconAnimations()
        {
        }

        /// <summary>
        /// Builds and starts a storyboard with one animation, which moves the element's Canvas.Top
        /// up 10 units and back, forever. Canvas.GetTop returns NaN when Top was never set, so the
        /// element needs an explicit Canvas.Top before this runs. Example: Top 50 goes to 40 in 0.3
        /// s and back in 0.3 s, a 0.6 s cycle. The storyboard is not kept anywhere, so nothing in
        /// this class can stop it later.
        /// </summary>
        private void CreateBounceAnimation(System.Windows.UIElement element, double delayInSeconds)
        {
            System.Windows.Media.Animation.Storyboard storyboard = new System.Windows.Media.Animation.Storyboard();
            var animation = new System.Windows.Media.Animation.DoubleAnimation();
            
            // Get initial Y position
            double initialY = System.Windows.Controls.Canvas.GetTop(element);
            
            // Bounce up 10 units
            animation.From = initialY;
            // Subtracting moves the element up, because Canvas.Top grows downward from the canvas
            // edge.
            animation.To = initialY - 10;
            animation.Duration = new Duration(TimeSpan.FromSeconds(0.3));
            // AutoReverse plays the same 0.3 s back to the start value, making one full bounce 0.6
            // s.
            animation.AutoReverse = true;
            animation.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            // BeginTime delays only the first start. With RepeatBehavior.Forever, later cycles
            // follow back to back, so elements given different delays stay out of phase.
            animation.BeginTime = TimeSpan.FromSeconds(delayInSeconds);
            
            System.Windows.Media.Animation.Storyboard.SetTarget(animation, element);
            // The parenthesised path '(Canvas.Top)' names the attached property, which a plain
            // property name could not address.
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(animation, new PropertyPath("(Canvas.Top)"));
            
            storyboard.Children.Add(animation);
            // Begin with no argument animates the element set through SetTarget, so no containing
            // element or name scope is needed.
            storyboard.Begin();
        }
        
        /// <summary>
        /// Uses the same pattern as the bounce, but on Opacity: 1.0 down to 0.3 over 0.7 s,
        /// auto-reversed back to 1.0. That gives a 1.4 s cycle, repeated forever after
        /// delayInSeconds. While the animation holds the property, it overrides any Opacity set on
        /// the element.
        /// </summary>
        private void CreatePulseAnimation(System.Windows.UIElement element, double delayInSeconds)
        {
            System.Windows.Media.Animation.Storyboard storyboard = new System.Windows.Media.Animation.Storyboard();
            var animation = new System.Windows.Media.Animation.DoubleAnimation();
            
            // From is fixed at 1.0, so an element that starts at another opacity jumps to full
            // opacity when the pulse begins.
            animation.From = 1.0;
            animation.To = 0.3; // Fade to 30% opacity
            animation.Duration = new Duration(TimeSpan.FromSeconds(0.7));
            animation.AutoReverse = true;
            animation.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            animation.BeginTime = TimeSpan.FromSeconds(delayInSeconds);
            
            System.Windows.Media.Animation.Storyboard.SetTarget(animation, element);
            // OpacityProperty is passed as a DependencyProperty rather than a path string, and it
            // targets the same property the confirmation fades in TryApplyLanguageSelection
            // animate.
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(animation, 
                new PropertyPath(System.Windows.UIElement.OpacityProperty));
            
            storyboard.Children.Add(animation);
            storyboard.Begin();
        }
    }
}
