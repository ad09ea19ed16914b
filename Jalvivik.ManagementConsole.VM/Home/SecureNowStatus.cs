/*
 * Five secure-now states; Secured, not None, is the zero default.
 */
namespace Jalvivik.ManagementConsole.VM.Home
{
    public enum SecureNowStatus {  Secured, Alerted, SecuredExt,NotSecured, None};
}
