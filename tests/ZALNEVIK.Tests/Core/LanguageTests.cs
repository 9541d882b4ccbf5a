/*
 * Checks that L returns texts for the chosen language, keyed by the Italian text, and that every
 * row in LinguaTesti.Texts holds seven non-blank translations with the same placeholders as its
 * key.
 */
using System.Text.RegularExpressions;
using Xunit;
using ZALNEVIK.Core.I18n;

namespace ZALNEVIK.Tests.Core;

/// <summary>The language is global: these run alone, so no other test sees it switched.</summary>
[CollectionDefinition(nameof(LanguageTests), DisableParallelization = true)]
[Collection(nameof(LanguageTests))]
public sealed class LanguageTests
{
    [Fact]
    public void The_chosen_language_gives_its_texts()
    {
        L.Init("en");
        try
        {
            Assert.Equal("Save", L.T("Salva"));
            Assert.Equal("Channel 3", L.T("Canale {0}", 3));
        }
        finally { L.Init("it"); }
    }

    [Fact]
    public void Every_row_holds_seven_texts_with_the_placeholders_of_its_key()
    {
        // Collects {n…} placeholders, including any format part, in sorted order, so a translation
        // may place them differently.
        static string Holes(string s) => string.Join(" ", Regex.Matches(s, @"\{\d+[^}]*\}").Select(m => m.Value).Order());
        Assert.All(LinguaTesti.Texts, row =>
        {
            Assert.Equal(7, row.Value.Length);
            Assert.All(row.Value, text => Assert.False(string.IsNullOrWhiteSpace(text), row.Key));
            Assert.All(row.Value, text => Assert.Equal(Holes(row.Key), Holes(text)));
        });
    }
}
