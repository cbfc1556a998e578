/*
 * Interface exposing one read-write flag, IsHiddenFieldsProcessing, for implementers to hold.
 */
namespace ZvitShared.TextControl {
    public interface ChangesProcessingLockControl {
        bool IsHiddenFieldsProcessing { get; set; }

    }
}
