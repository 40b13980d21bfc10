/*
 * Declares the design-issue severity levels, the string codes for cross-section segment kinds, and
 * the horizontal and vertical alignment choices.
 */
namespace MIVELIA.Road
{
    public enum IssueSeverity { Info, Warning, Error }
}

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// Being string constants, segment kinds are compared and stored as plain strings.
    /// </summary>
    public static class CrossSegKind
    {
        public const string Pavement = "MAT";
        public const string Shoulder = "LE";
        public const string Slope = "TALUY";
        public const string Ditch = "RANH";
    }

    public enum DHAlign { Left, Center, Right }
    public enum DVAlign { Bottom, Middle, Top }
}
