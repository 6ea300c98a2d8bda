/*
 * Names the four kinds a toast can have, from success to error.
 */
namespace MireBex.Views
{
    public enum ToastKind { Success, Info, Warning, Error }
}
