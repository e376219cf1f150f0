/*
 * Builds the default set of deck checks by handing one freshly constructed instance of each runner
 * class to a CheckRegistry. CreateDefault creates an empty registry and passes it to RegisterAll.
 * RegisterAll can also be called directly to add the same runners to a registry the caller already
 * holds. The runners are registered one after another in a fixed sequence of 59 calls, each using
 * the runner's parameterless constructor.
 */
using Velrinex.PowerPoint.DeckCheck.Config;
using Velrinex.PowerPoint.DeckCheck.Interfaces;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Checks
{
    public static class DeckCheckRegistrations
    {
        /// <summary>
        /// Returns a new registry holding the full default runner set; each call constructs new
        /// runner instances, so registries from separate calls share no runner objects.
        /// </summary>
        public static CheckRegistry CreateDefault()
        {
            var registry = new CheckRegistry();
            // RegisterAll has to run before the registry is returned; without it callers would
            // receive an empty registry.
            RegisterAll(registry);
            return registry;
        }

        /// <summary>
        /// Passing null throws NullReferenceException at the first Register call. Calling this
        /// twice on one registry registers a second instance of every runner, and what happens to
        /// those duplicates is decided by Register.
        /// </summary>
        public static void RegisterAll(CheckRegistry registry)
        {
            // Adding a runner to the default set takes one more Register line in this list,
            // because CreateDefault reaches runners only through it.
            registry.Register(new DummyTextRunner());
            registry.Register(new RepeatedWordsRunner());
            registry.Register(new DoubleSpacesRunner());
            registry.Register(new ShapeOutsideBoundsRunner());
            registry.Register(new ChartElementsRunner());
            registry.Register(new HiddenSlidesRunner());
            registry.Register(new AnimationRunner());
            registry.Register(new ShrinkTextRunner());
            registry.Register(new LineSpacingRunner());
            registry.Register(new BulletIndentationRunner());
            registry.Register(new BulletSizeRunner());
            registry.Register(new BulletFontFamilyRunner());
            registry.Register(new FractionalFontSizesRunner());
            registry.Register(new MaxFontSizesRunner());
            registry.Register(new MultipleFontTypesRunner());
            registry.Register(new ShapeEffectsRunner());
            registry.Register(new TextEffectsRunner());
            registry.Register(new ShapeOutsideMarginsRunner());
            registry.Register(new MisalignedShapesRunner());
            registry.Register(new CrookedShapesRunner());
            registry.Register(new ShapeOverlappingTextRunner());
            registry.Register(new SlideTitlesRunner());
            registry.Register(new ImageDistortionRunner());
            registry.Register(new ImageCroppingRunner());
            registry.Register(new HiddenShapesRunner());
            registry.Register(new MaxSlidesRunner());
            registry.Register(new MaxSlideWordsRunner());
            registry.Register(new MaxBulletWordsRunner());
            registry.Register(new BulletPunctuationConsistencyRunner());
            registry.Register(new PunctuationSpacingConsistencyRunner());
            registry.Register(new SentenceSpacingRunner());
            registry.Register(new ColonSpacingRunner());
            registry.Register(new UnitsAbbreviationRunner());
            registry.Register(new EgIeTrailingCommaRunner());
            registry.Register(new StrikethroughFontRunner());
            registry.Register(new FillTransparencyRunner());
            registry.Register(new FillGradientsRunner());
            registry.Register(new TableCellMarginsRunner());
            registry.Register(new ColorPaletteConformityRunner());
            registry.Register(new FootnotesRunner());
            registry.Register(new FootnoteNumberStyleRunner());
            registry.Register(new FootnotePunctuationRunner());
            registry.Register(new HyperlinksRunner());
            registry.Register(new LinkedPicturesRunner());
            registry.Register(new InkRunner());
            registry.Register(new MinMaxFontSizeRunner());
            registry.Register(new MultipleSlideMastersRunner());
            registry.Register(new SlideNumbersRunner());
            registry.Register(new CanceledCancelledRunner());
            registry.Register(new AdviserAdvisorRunner());
            registry.Register(new MyriadOfRunner());
            registry.Register(new AsPerRunner());
            registry.Register(new QuotesStyleRunner());
            registry.Register(new UnnecessaryAbbreviationPeriodsRunner());
            registry.Register(new OpeningClosingRunner());
            registry.Register(new CommonlyConfusedWordsRunner());
            registry.Register(new EgVsIeRunner());
            registry.Register(new InconsistentHyphenationRunner());
            // Any runner class without a line in this list is absent from registries built by
            // CreateDefault.
            registry.Register(new CasualWritingRunner());
        }
    }
}
