/*
 * Holds the legal notice as an ordered list of typed text blocks that LegalWindow draws in list
 * order, styling each by its kind. Headings open the ownership, license-limits and piracy
 * sections, bullets list the limits, and a footnote closes the text.
 */
namespace TrueDiffing
{
    /// <summary>How LegalWindow draws a block; a plain paragraph is the default.</summary>
    public enum LegalBlockKind { Paragraph, Heading, Bullet, Footnote }

    /// <summary>
    /// The kind chooses how LegalWindow draws the text; a default value has the Paragraph kind,
    /// because that enum member comes first.
    /// </summary>
    public readonly record struct LegalBlock(LegalBlockKind Kind, string Text);

    /// <summary>The ownership and piracy-warning text of the legal notice window.</summary>
    public static class LegalNotice
    {
        /// <summary>
        /// Order matters here: each heading is followed by the blocks of its own section, and the
        /// footnote comes last.
        /// </summary>
        public static readonly IReadOnlyList<LegalBlock> Blocks = new LegalBlock[]
        {
            new(LegalBlockKind.Heading, "Ownership"),
            new(LegalBlockKind.Paragraph, "TrueDiffing is the property of EvdaLin Inc. and is protected by copyright law and international treaties. It is licensed, not sold."),
            new(LegalBlockKind.Heading, "What your license does not allow"),
            new(LegalBlockKind.Bullet, "Copying, sharing or reselling license keys, or using one key on more devices than it covers."),
            new(LegalBlockKind.Bullet, "Removing, bypassing or altering the license, trial or release checks."),
            new(LegalBlockKind.Bullet, "Decompiling or modifying TrueDiffing, except where the law expressly allows it."),
            new(LegalBlockKind.Heading, "Piracy"),
            new(LegalBlockKind.Paragraph, "Unlicensed copies may be altered or incomplete and are not supported. If you come across one, please report it with the button below."),
            new(LegalBlockKind.Footnote, "© EvdaLin Inc. All rights reserved."),
        };
    }
}
