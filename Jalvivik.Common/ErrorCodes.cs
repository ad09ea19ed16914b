namespace Jalvivik.Common
{
    /// <summary>The suite's exit codes under their short name; the values stand in GlobalVar.ErrorCodes.</summary>
    public class ErrorCodes : GlobalVar.ErrorCodes
    {
    }
}
