/*
 * Checks each language dictionary against the Resources["..."] keys found in MainWindow.xaml.cs,
 * and checks that exactly three of its entries contain a {0} placeholder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace GridBot2Update.Tests
{
    // Словари языков должны содержать каждый ключ, который читает MainWindow, иначе окно падает
    public class LangTests
    {
        /// <summary>
        /// Climbs four levels from the test output folder into src, so the test depends on that
        /// build layout.
        /// </summary>
        private static readonly string SrcFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "src");

        [Theory]
        [InlineData("Lang.en-EN.xaml")]
        [InlineData("Lang.ru-RU.xaml")]
        public void Dictionary_HoldsEveryKeyThatMainWindowReads_WithPlaceholdersWhereFormatted(string FileName)
        {
            string Code = File.ReadAllText(Path.Combine(SrcFolder, "MainWindow.xaml.cs"));
            // Only literal keys written as Resources["word"] are found.
            string[] UsedKeys = Regex.Matches(Code, "Resources\\[\"(\\w+)\"\\]").Cast<Match>().Select(m => m.Groups[1].Value).Distinct().OrderBy(k => k).ToArray();

            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // ToDictionary throws on a duplicate or missing x:Key, which also fails the test.
            var Texts = XDocument.Load(Path.Combine(SrcFolder, "Lang", FileName)).Root.Elements()
                            .ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Value);

            // Exact equality, so both missing and unused keys fail.
            Assert.Equal(UsedKeys, Texts.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(new[] { "e_ErrorGetCurrentVersion", "e_ErrorGetLastVersion", "i_UpdateError" },
                         Texts.Where(t => t.Value.Contains("{0}")).Select(t => t.Key).OrderBy(k => k).ToArray());
        }
    }
}
