/*
 * Internal lifecycle of a link: resetting changes, delete, destroy, saving before or after the
 * parent, and get, validating, saving and saved hooks. Validation can cancel through its event
 * args.
 */
using cyteTra.Common;

namespace cyteTra.MiddleTier
{
    public interface ILinkInternal : ILink
    {
        void ResetChanged();
        void Delete();
        void Destroy();
        void Save(bool beforeParent);
        void OnGet();
        void OnValidating(CancelMessageEventArgs cea);
        void OnSaving();
        void OnSaved();
    }
}
