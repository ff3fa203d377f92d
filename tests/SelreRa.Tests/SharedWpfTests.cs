/*
 * Checks two shared UI helpers: UiDependencies.Ensure makes the HandyControl assembly loadable by
 * name, with its theme resources, and LauncherGlyphs maps keys to geometries with shared outlines
 * and a fallback.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Resources;
using Xunit;

namespace SelreRa.Tests
{
    public class SharedWpfTests
    {
        [Fact]
        public void UiDependenciesServesEmbeddedHandyControlByNameWithItsThemes()
        {
            UiDependencies.Ensure();
            // Ensure runs first so that loading by name resolves to the assembly it serves.
            Assembly served = Assembly.Load("HandyControl");
            // Loaded from the inflated bytes, not from a file.
            Assert.Equal("", served.Location);
            using (var reader = new ResourceReader(served.GetManifestResourceStream("HandyControl.g.resources")))
            {
                var keys = reader.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).ToArray();
                Assert.Contains("themes/skindark.baml", keys);
                Assert.Contains("themes/theme.baml", keys);
            }
        }

        [Fact]
        public void GlyphLookupSharesOutlinesAndFallsBackForUnknownKeys()
        {
            Assert.Equal(LauncherGlyphs.GeometryFor("records"), LauncherGlyphs.GeometryFor("document"));
            // Lookup is case-sensitive: Records, unlike records, gets the same fallback geometry
            // as null.
            Assert.Equal(LauncherGlyphs.GeometryFor(null), LauncherGlyphs.GeometryFor("Records"));
        }
    }
}
