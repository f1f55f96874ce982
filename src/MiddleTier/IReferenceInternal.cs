/*
 * Internal reference that adds the link lifecycle and reports whether the referenced entity is
 * loaded.
 */
namespace cyteTra.MiddleTier
{
    internal interface IReferenceInternal : IReference, ILinkInternal
    {
        bool IsReferenceLoaded { get; }
    }
}
