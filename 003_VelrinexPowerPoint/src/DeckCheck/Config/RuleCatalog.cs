/*
 * Holds the fixed set of deck-check rule definitions and offers three ways to read it: the whole
 * list, a lookup by rule id, and a filter by category. The list is built once in a static
 * initializer and nothing in the class changes it afterwards, so every reader sees the same
 * entries in declaration order. Each entry pairs a dotted id, a display label, a
 * DeckCheckCategory, a CheckSeverity value and a description. Some entries also carry an auto-fix
 * flag and typed parameters whose defaults and allowed ranges or options travel with the
 * definition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velrinex.PowerPoint.Models;

namespace Velrinex.PowerPoint.DeckCheck.Config
{
    /// <summary>
    /// Static and stateless apart from the one list, so it needs no instance or setup call. The
    /// list is filled when the type is first touched, before any of All, Get or InCategory returns.
    /// Entries are grouped as Formatting, Template, Layout, Content, then Punctuation, and each
    /// id's prefix before the dot matches its category in lower case (for example,
    /// "layout.crooked_shapes" is in DeckCheckCategory.Layout). Keep that pairing when adding rules
    /// so ids stay readable next to their category.
    /// </summary>
    public static class RuleCatalog
    {
        /// <summary>
        /// Ids must stay unique. Get returns the first entry whose id matches, so a later duplicate
        /// would never be found by Get, yet All and InCategory would still list it. Parameter keys
        /// such as "max" or "style" repeat across rules and are scoped to their own rule. Each
        /// IntSpinner default sits inside its min and max; for example, "max_slides" defaults to 40
        /// within 1 to 500, and "misaligned_shapes" tolerance defaults to 2 within 0 to 20. Each
        /// Dropdown default is one of that parameter's option keys; for example, "paren_both" is
        /// among the four footnote styles. New entries should keep both rules.
        /// </summary>
        private static readonly List<RuleDefinition> _all = new List<RuleDefinition>
        {
            // ----- Formatting -----
            new RuleDefinition("formatting.color_palette_conformity", "Color palette conformity", DeckCheckCategory.Formatting, CheckSeverity.Off,
                "Flags shapes whose font, fill, or line color isn't in the active palette (set via Color Palette Manager). Theme-driven colors and transparent fills are skipped. Use this to catch stray off-brand colors before a deck ships."),
            new RuleDefinition("formatting.fill_transparency", "Fill transparency", DeckCheckCategory.Formatting, CheckSeverity.Off,
                "Flag shapes with non-default fill transparency."),
            new RuleDefinition("formatting.fill_gradients", "Fill gradients", DeckCheckCategory.Formatting, CheckSeverity.Medium,
                "Flag shapes with gradient fills (preferred for IB work: solid fills)."),
            new RuleDefinition("formatting.line_spacing", "Line spacing", DeckCheckCategory.Formatting, CheckSeverity.Medium,
                "Flag text frames containing inconsistent line spacing across paragraphs."),
            new RuleDefinition("formatting.bullet_indentation", "Bullet indentation", DeckCheckCategory.Formatting, CheckSeverity.High,
                "Flag bullets at the same level with inconsistent indentation."),
            new RuleDefinition("formatting.bullet_size", "Bullet size", DeckCheckCategory.Formatting, CheckSeverity.High,
                "Flag bullet characters whose size does not match their text."),
            new RuleDefinition("formatting.bullet_font_family", "Bullet font family", DeckCheckCategory.Formatting, CheckSeverity.High,
                "Flag inconsistent bullet fonts across a text frame."),
            new RuleDefinition("formatting.strikethrough_font", "Strikethrough font", DeckCheckCategory.Formatting, CheckSeverity.Off,
                "Flag text using strikethrough formatting."),
            new RuleDefinition("formatting.shrink_text_on_overflow", "Shrink text on overflow", DeckCheckCategory.Formatting, CheckSeverity.Medium,
                "Flag text frames set to shrink text when it overflows (produces inconsistent sizes).", canAutoFix: true),
            new RuleDefinition("formatting.fractional_font_sizes", "Fractional font sizes", DeckCheckCategory.Formatting, CheckSeverity.Medium,
                "Flag text runs with fractional font sizes like 11.5pt."),
            new RuleDefinition("formatting.max_font_sizes", "Maximum number of font sizes", DeckCheckCategory.Formatting, CheckSeverity.Medium,
                "Flag slides using more than the configured number of distinct font sizes.",
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("max", "Maximum", RuleParameterKind.IntSpinner, 5, min: 1, max: 30)
                }),
            new RuleDefinition("formatting.multiple_font_types", "Multiple font types", DeckCheckCategory.Formatting, CheckSeverity.Medium,
                "Flag slides mixing multiple font families (theme fonts excluded)."),
            new RuleDefinition("formatting.table_cell_margins", "Table cell margins", DeckCheckCategory.Formatting, CheckSeverity.Medium,
                "Flag tables with inconsistent cell margins."),
            new RuleDefinition("formatting.shape_effects", "Shape effects", DeckCheckCategory.Formatting, CheckSeverity.High,
                "Flag shapes with shadow, glow, reflection, soft edge, bevel, or 3D effects."),
            new RuleDefinition("formatting.text_effects", "Text effects", DeckCheckCategory.Formatting, CheckSeverity.High,
                "Flag text runs with shadow, glow, reflection, or 3D effects."),

            // ----- Template -----
            new RuleDefinition("template.illegal_font_types", "Illegal font types", DeckCheckCategory.Template, CheckSeverity.High,
                "Flag fonts not in the configured allowed list."),
            new RuleDefinition("template.min_max_font_size", "Min / max font size", DeckCheckCategory.Template, CheckSeverity.Medium,
                "Flag text below the min or above the max font size.",
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("min", "Minimum", RuleParameterKind.IntSpinner, 8, min: 4, max: 30),
                    new RuleParameter("max", "Maximum", RuleParameterKind.IntSpinner, 54, min: 8, max: 200)
                }),
            new RuleDefinition("template.placeholder_font_style_mismatch", "Placeholder font style mismatch", DeckCheckCategory.Template, CheckSeverity.Off,
                "Flag placeholders whose font style does not match the layout."),
            new RuleDefinition("template.placeholder_font_color_mismatch", "Placeholder font color mismatch", DeckCheckCategory.Template, CheckSeverity.Off,
                "Flag placeholders whose font color does not match the layout."),
            new RuleDefinition("template.placeholder_fill_mismatch", "Placeholder fill mismatch", DeckCheckCategory.Template, CheckSeverity.Off,
                "Flag placeholders whose fill does not match the layout."),
            new RuleDefinition("template.placeholder_indent_mismatch", "Placeholder indent mismatch", DeckCheckCategory.Template, CheckSeverity.Off,
                "Flag placeholders whose indentation does not match the layout."),
            new RuleDefinition("template.placeholder_bullet_mismatch", "Placeholder bullet mismatch", DeckCheckCategory.Template, CheckSeverity.Off,
                "Flag placeholders whose bullet style does not match the layout."),
            new RuleDefinition("template.placeholder_margin_mismatch", "Placeholder margin mismatch", DeckCheckCategory.Template, CheckSeverity.Off,
                "Flag placeholders whose margins do not match the layout."),
            new RuleDefinition("template.placeholder_layout_mismatch", "Placeholder layout mismatch", DeckCheckCategory.Template, CheckSeverity.Off,
                "Flag placeholders positioned differently from the layout."),
            new RuleDefinition("template.template_rules", "Template rules", DeckCheckCategory.Template, CheckSeverity.Off,
                "Run organization-specific template compliance rules."),
            new RuleDefinition("template.multiple_slide_masters", "Multiple slide masters", DeckCheckCategory.Template, CheckSeverity.Off,
                "Flag decks containing more than one slide master."),
            new RuleDefinition("template.master_shape_position", "MasterShape position", DeckCheckCategory.Template, CheckSeverity.Off,
                "Flag shapes that override master-inherited positions."),
            new RuleDefinition("template.slide_numbers", "Slide numbers", DeckCheckCategory.Template, CheckSeverity.Off,
                "Flag slides missing or with malformed slide numbers."),

            // ----- Layout -----
            new RuleDefinition("layout.shape_outside_bounds", "Shape outside slide bounds", DeckCheckCategory.Layout, CheckSeverity.Off,
                "Flag shapes whose bounds extend outside the slide."),
            new RuleDefinition("layout.shape_outside_margins", "Shape outside slide margins", DeckCheckCategory.Layout, CheckSeverity.Off,
                "Flag shapes outside the configured slide margins.",
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("margin_pt", "Margin (pt)", RuleParameterKind.IntSpinner, 18, min: 0, max: 200)
                }),
            new RuleDefinition("layout.misaligned_shapes", "Misaligned shapes", DeckCheckCategory.Layout, CheckSeverity.High,
                "Flag shapes whose edges are nearly aligned but not quite.",
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("tolerance_pt", "Tolerance (pt)", RuleParameterKind.IntSpinner, 2, min: 0, max: 20)
                }),
            new RuleDefinition("layout.crooked_shapes", "Crooked lines & rotated shapes", DeckCheckCategory.Layout, CheckSeverity.High,
                "Flag lines or shapes with small, non-zero rotation angles."),
            new RuleDefinition("layout.shape_overlapping_text", "Shape overlapping text", DeckCheckCategory.Layout, CheckSeverity.High,
                "Flag non-text shapes overlapping significant text content."),

            // ----- Content -----
            new RuleDefinition("content.footnotes", "Footnotes", DeckCheckCategory.Content, CheckSeverity.High,
                "Flag orphaned superscript markers or missing footnote text."),
            new RuleDefinition("content.footnote_number_style", "Footnote number style", DeckCheckCategory.Content, CheckSeverity.Medium,
                "Footnote numbering should consistently follow one style across the deck: plain number (#), number + closing paren (#)), number in both parens ((#)), or number + period (#.).",
                canAutoFix: true,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("style", "Style", RuleParameterKind.Dropdown, "paren_both",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("bare", "#"),
                            new ParameterOption("paren_right", "#)"),
                            new ParameterOption("paren_both", "(#)"),
                            new ParameterOption("period", "#.")
                        })
                }),
            new RuleDefinition("content.footnote_punctuation", "Footnote punctuation", DeckCheckCategory.Content, CheckSeverity.Medium,
                "Footnote sentences should end consistently according to your house style: either with a period, or with no trailing period.",
                canAutoFix: true,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("style", "Style", RuleParameterKind.Dropdown, "period",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("period", "End with period"),
                            new ParameterOption("none", "No trailing period")
                        })
                }),
            new RuleDefinition("content.repeated_words", "Repeated words", DeckCheckCategory.Content, CheckSeverity.High,
                "Flag consecutive repeated words like 'the the'.", canAutoFix: true),
            new RuleDefinition("content.dummy_text", "Dummy text", DeckCheckCategory.Content, CheckSeverity.High,
                "Flag placeholder text like '[INSERT]', '[TBD]', 'Lorem ipsum'."),
            new RuleDefinition("content.slide_titles", "Slide titles", DeckCheckCategory.Content, CheckSeverity.High,
                "Flag content slides missing a title."),
            new RuleDefinition("content.chart_elements", "Chart elements", DeckCheckCategory.Content, CheckSeverity.High,
                "Flag charts missing required elements (title, axes, legend)."),
            new RuleDefinition("content.image_distortion", "Image distortion", DeckCheckCategory.Content, CheckSeverity.High,
                "Flag pictures whose aspect ratio has been distorted."),
            new RuleDefinition("content.image_cropping", "Image cropping", DeckCheckCategory.Content, CheckSeverity.Medium,
                "Flag pictures with crop values set."),
            new RuleDefinition("content.velrinex_links", "Velrinex links", DeckCheckCategory.Content, CheckSeverity.Medium,
                "Flag FT_ tag-backed links needing refresh."),
            new RuleDefinition("content.hyperlinks", "Hyperlinks", DeckCheckCategory.Content, CheckSeverity.Medium,
                "Flag hyperlinks that appear broken or malformed."),
            new RuleDefinition("content.linked_pictures", "Linked pictures", DeckCheckCategory.Content, CheckSeverity.Medium,
                "Flag pictures linked to external files instead of embedded."),
            new RuleDefinition("content.animation", "Animation", DeckCheckCategory.Content, CheckSeverity.High,
                "Flag slides containing animations."),
            new RuleDefinition("content.ink", "Ink", DeckCheckCategory.Content, CheckSeverity.High,
                "Flag slides containing ink / digital pen annotations."),
            new RuleDefinition("content.hidden_slides", "Hidden slides", DeckCheckCategory.Content, CheckSeverity.Low,
                "Flag slides set to be hidden during slideshow."),
            new RuleDefinition("content.hidden_shapes", "Hidden shapes", DeckCheckCategory.Content, CheckSeverity.Low,
                "Flag shapes with visibility off."),
            new RuleDefinition("content.max_slides", "Maximum recommended slides", DeckCheckCategory.Content, CheckSeverity.Low,
                "Flag when total slide count exceeds configured maximum.",
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("max", "Maximum", RuleParameterKind.IntSpinner, 40, min: 1, max: 500)
                }),
            new RuleDefinition("content.max_slide_words", "Maximum recommended slide words", DeckCheckCategory.Content, CheckSeverity.Low,
                "Flag slides whose word count exceeds configured maximum.",
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("max", "Maximum words", RuleParameterKind.IntSpinner, 300, min: 10, max: 2000)
                }),
            new RuleDefinition("content.max_bullet_words", "Maximum recommended bullet words", DeckCheckCategory.Content, CheckSeverity.Low,
                "Flag bullets whose word count exceeds configured maximum.",
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("max", "Maximum words", RuleParameterKind.IntSpinner, 40, min: 5, max: 200)
                }),

            // ----- Punctuation -----
            new RuleDefinition("punctuation.bullet_punctuation_consistency", "Bullet punctuation consistency", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag bullets whose terminal punctuation differs from the majority in the list. Fix rewrites the outlier to match (adds or removes the period/semicolon to align).", canAutoFix: true),
            new RuleDefinition("punctuation.opening_closing", "Opening / closing punctuation", DeckCheckCategory.Punctuation, CheckSeverity.High,
                "Flag unbalanced quotes, parentheses, or brackets."),
            new RuleDefinition("punctuation.spacing_incorrect", "Punctuation spacing incorrect", DeckCheckCategory.Punctuation, CheckSeverity.High,
                "Flag punctuation with obviously wrong spacing.", canAutoFix: true),
            new RuleDefinition("punctuation.spacing_consistency", "Punctuation spacing consistency", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Enforces configured spacing around slash and dash separators. 'Spaces' means 'word / word' (slash) or 'word - word' (dash); 'No spaces' means 'word/word' or 'word-word'. Only triggers when there are 2+ letters on each side, so dates (12/31/2024) and compound words (high-quality) are skipped.",
                canAutoFix: true,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("slash", "Slash spacing", RuleParameterKind.Dropdown, "spaces",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("none", "No spaces"),
                            new ParameterOption("spaces", "Spaces")
                        }),
                    new RuleParameter("dash", "Dash spacing", RuleParameterKind.Dropdown, "spaces",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("none", "No spaces"),
                            new ParameterOption("spaces", "Spaces")
                        })
                }),
            new RuleDefinition("punctuation.sentence_spacing", "Sentence spacing", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag sentence spacing that does not match the configured style.",
                canAutoFix: true,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("style", "Style", RuleParameterKind.Dropdown, "one_space",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("one_space", "One Space"),
                            new ParameterOption("two_spaces", "Two Spaces")
                        })
                }),
            new RuleDefinition("punctuation.colon_spacing", "Colon spacing", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag colon spacing that does not match the configured style.",
                canAutoFix: true,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("style", "Style", RuleParameterKind.Dropdown, "one_space",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("one_space", "One Space"),
                            new ParameterOption("two_spaces", "Two Spaces")
                        })
                }),
            new RuleDefinition("punctuation.units_abbreviation", "Units abbreviation", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag units abbreviations that do not match the configured style.",
                canAutoFix: false,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("millions", "Millions", RuleParameterKind.Dropdown, "mm",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("mm", "mm"),
                            new ParameterOption("m", "m"),
                            new ParameterOption("mn", "mn"),
                            new ParameterOption("million", "million")
                        }),
                    new RuleParameter("billions", "Billions", RuleParameterKind.Dropdown, "bn",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("bn", "bn"),
                            new ParameterOption("b", "b"),
                            new ParameterOption("bil", "bil"),
                            new ParameterOption("billion", "billion")
                        }),
                    new RuleParameter("spacing", "Spacing", RuleParameterKind.Dropdown, "none",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("none", "No space"),
                            new ParameterOption("space", "Space")
                        })
                }),
            new RuleDefinition("punctuation.quotes_style", "Quotes style", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag quote marks that do not match the configured style.",
                canAutoFix: false,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("style", "Style", RuleParameterKind.Dropdown, "curved",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("curved", "Curved (smart)"),
                            new ParameterOption("straight", "Straight")
                        })
                }),
            new RuleDefinition("punctuation.eg_ie_trailing_comma", "E.g. / i.e. trailing comma", DeckCheckCategory.Punctuation, CheckSeverity.High,
                "Flag 'e.g.' and 'i.e.' usage not matching the trailing-comma rule.",
                canAutoFix: false,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("rule", "Rule", RuleParameterKind.Dropdown, "require",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("require", "Require"),
                            new ParameterOption("forbid", "Forbid")
                        })
                }),
            new RuleDefinition("punctuation.unnecessary_abbreviation_periods", "Unnecessary abbreviation periods", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag abbreviations with unnecessary periods (e.g., 'CEO.')."),
            new RuleDefinition("punctuation.improper_hyphenation", "Improper hyphenation", DeckCheckCategory.Punctuation, CheckSeverity.High,
                "Flag hyphenation that does not follow standard rules."),
            new RuleDefinition("punctuation.inconsistent_hyphenation", "Inconsistent hyphenation", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag terms hyphenated inconsistently across the deck."),
            new RuleDefinition("punctuation.corporate_dictionary", "Corporate Dictionary", DeckCheckCategory.Punctuation, CheckSeverity.Off,
                "Use a configured corporate dictionary for spelling / terminology."),
            new RuleDefinition("punctuation.canceled_cancelled", "Canceled / cancelled spelling", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag canceled vs. cancelled spelling against the configured preference.",
                canAutoFix: false,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("style", "Style", RuleParameterKind.Dropdown, "single_l",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("single_l", "Single L"),
                            new ParameterOption("double_l", "Double L")
                        })
                }),
            new RuleDefinition("punctuation.adviser_advisor", "Adviser / advisor spelling", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag adviser vs. advisor spelling against the configured preference.",
                canAutoFix: false,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("style", "Style", RuleParameterKind.Dropdown, "advisor",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("advisor", "Advisor"),
                            new ParameterOption("adviser", "Adviser")
                        })
                }),
            new RuleDefinition("punctuation.myriad_of", "Myriad of → myriad", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag 'a myriad of' — prefer 'myriad'."),
            new RuleDefinition("punctuation.as_per", "As per → per", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag 'as per' — prefer 'per'."),
            new RuleDefinition("punctuation.commonly_confused_words", "Commonly confused words", DeckCheckCategory.Punctuation, CheckSeverity.Low,
                "Flags classic misuse pairs so you can verify the intended word: affect/effect, ensure/insure/assure, principal/principle, complement/compliment, accept/except, allusion/illusion, discrete/discreet, farther/further, fewer/less, loose/lose, stationary/stationery, council/counsel, capital/capitol, cite/site/sight, its/it's, whose/who's."),
            new RuleDefinition("punctuation.eg_vs_ie", "E.g. vs. i.e.", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag likely misuse of e.g. vs. i.e."),
            new RuleDefinition("punctuation.proofing_language", "Proofing language", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag text whose proofing language does not match the configured deck language.",
                canAutoFix: false,
                parameters: new List<RuleParameter>
                {
                    new RuleParameter("language", "Language", RuleParameterKind.Dropdown, "en-US",
                        options: new List<ParameterOption>
                        {
                            new ParameterOption("en-US", "English (United States)"),
                            new ParameterOption("en-GB", "English (United Kingdom)"),
                            new ParameterOption("en-CA", "English (Canada)"),
                            new ParameterOption("en-AU", "English (Australia)")
                        })
                }),
            new RuleDefinition("punctuation.casual_writing", "Casual writing", DeckCheckCategory.Punctuation, CheckSeverity.Medium,
                "Flag contractions, informalisms, and tone issues."),
        };

        /// <summary>
        /// Returns the backing list itself rather than a copy, typed as IReadOnlyList. Enumeration
        /// order is the declaration order above, so a UI that renders All directly shows Formatting
        /// rules first and Punctuation rules last. Repeated calls return the same instance.
        /// </summary>
        public static IReadOnlyList<RuleDefinition> All => _all;

        /// <summary>
        /// Looks up one definition by its exact id, for example "content.max_slides". When no entry
        /// matches, it returns the default for RuleDefinition, so callers must handle a missing
        /// result before reading its members.
        /// </summary>
        public static RuleDefinition Get(string ruleId)
        {
            // A linear scan using string ==, which is ordinal and case-sensitive.
            // "Content.max_slides" therefore finds nothing, and a null ruleId matches no entry
            // unless an entry's RuleId were itself null. Because FirstOrDefault stops at the first
            // hit, the earliest entry wins if ids ever repeat.
            return _all.FirstOrDefault(r => r.RuleId == ruleId);
        }

        /// <summary>
        /// Filters the catalog to one category, keeping declaration order. For example,
        /// DeckCheckCategory.Layout yields the five layout.* rules in the order listed. A category
        /// with no entries yields an empty sequence, not null.
        /// </summary>
        public static IEnumerable<RuleDefinition> InCategory(DeckCheckCategory category)
        {
            // Where is deferred, so the filter runs each time the result is enumerated rather than
            // once at this call. Since the list never changes after initialization, repeated
            // enumerations give the same entries. Callers that walk the result several times may
            // still want to materialize it with ToList.
            return _all.Where(r => r.Category == category);
        }
    }
}
