/*
 * Builds a complete DrawingML theme in memory and stores it in the ThemePart the caller passes in.
 * The theme uses the standard Office colour palette and Calibri fonts, and each fill, line and
 * background style is tied to placeholder colours. Nothing is kept between calls, so each call
 * writes a fresh theme over the part's root.
 */
using System.Windows.Forms;
using System.Windows;
using System.Security.Policy;
using DocumentFormat.OpenXml.Drawing;
using ClosedXML.Excel;
using System.Linq;

namespace Selmelia.Modules {
    public static partial class DocumentProcessor {
        /// <summary>
        /// Fills the given part in place and returns nothing, so the caller must already have added
        /// the ThemePart to its package.
        /// </summary>
        private static void CreateThemePart(DocumentFormat.OpenXml.Packaging.ThemePart themePart) {
            // The two literals join to the display name "Selmelia Theme".
            Theme theme1 = new Theme() { Name = "Selmelia" + " Theme" };

            // Colour, font and format schemes are passed in the order the schema requires, and
            // each style list holds three entries. Dark1 and Light1 use the system WindowText and
            // Window colours, so they follow the viewer's settings. PhColor stands for the colour
            // of whatever shape uses the style. Outline widths are in EMUs at 12700 per point, so
            // 9525, 25400 and 38100 give 0.75, 2 and 3 points.
            ThemeElements themeElements = new ThemeElements(
            new ColorScheme(
                new Dark1Color(new SystemColor() { Val = SystemColorValues.WindowText }),
                new Light1Color(new SystemColor() { Val = SystemColorValues.Window }),
                new Dark2Color(new RgbColorModelHex() { Val = "1F497D" }),
                new Light2Color(new RgbColorModelHex() { Val = "EEECE1" }),
                new Accent1Color(new RgbColorModelHex() { Val = "4F81BD" }),
                new Accent2Color(new RgbColorModelHex() { Val = "C0504D" }),
                new Accent3Color(new RgbColorModelHex() { Val = "9BBB59" }),
                new Accent4Color(new RgbColorModelHex() { Val = "8064A2" }),
                new Accent5Color(new RgbColorModelHex() { Val = "4BACC6" }),
                new Accent6Color(new RgbColorModelHex() { Val = "F79646" }),
                new Hyperlink(new RgbColorModelHex() { Val = "0000FF" }),
                new FollowedHyperlinkColor(new RgbColorModelHex() { Val = "800080" }))
            { Name = "Office" },
            new FontScheme(
                new MajorFont(
                    new LatinFont() { Typeface = "Calibri Light" },
                    new EastAsianFont() { Typeface = "" },
                    new ComplexScriptFont() { Typeface = "" }),
                new MinorFont(
                    new LatinFont() { Typeface = "Calibri" },
                    new EastAsianFont() { Typeface = "" },
                    new ComplexScriptFont() { Typeface = "" }))
            { Name = "Office" },
            new FormatScheme(
                new FillStyleList(
                    new SolidFill(new SchemeColor() { Val = SchemeColorValues.PhColor }),
                    new SolidFill(new SchemeColor() { Val = SchemeColorValues.PhColor }),
                    new SolidFill(new SchemeColor() { Val = SchemeColorValues.PhColor })),
                new LineStyleList(
                    new Outline(new SolidFill(new SchemeColor() { Val = SchemeColorValues.PhColor })) { Width = 9525 },
                    new Outline(new SolidFill(new SchemeColor() { Val = SchemeColorValues.PhColor })) { Width = 25400 },
                    new Outline(new SolidFill(new SchemeColor() { Val = SchemeColorValues.PhColor })) { Width = 38100 }),
                new EffectStyleList(new EffectStyle(new EffectList()), new EffectStyle(new EffectList()), new EffectStyle(new EffectList())),
                new BackgroundFillStyleList(new SolidFill(new SchemeColor() { Val = SchemeColorValues.PhColor }), new SolidFill(new SchemeColor() { Val = SchemeColorValues.PhColor }), new SolidFill(new SchemeColor() { Val = SchemeColorValues.PhColor })))
            { Name = "Office" }
            );

            // ObjectDefaults and ExtraColorSchemeList are appended empty, after the elements and
            // in schema order.
            theme1.Append(themeElements, new ObjectDefaults(), new ExtraColorSchemeList());

            themePart.Theme = theme1;
            // Save writes the new root element into the part's stream.
            themePart.Theme.Save();
        }
    }
}
