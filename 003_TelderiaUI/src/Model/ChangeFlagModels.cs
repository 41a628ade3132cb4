/*
 * Result choices for flag-change and draft prompts, each beginning with None.
 */
namespace Telderia.UI.Model
{
    public enum ChangeFlagResults { None, Flag, Unflag };
    public enum DraftMessageBoxResults { None, Draft, Delete };
}
