namespace QualeVo
{
    /// <summary>
    /// The crash camera's part of photo mode.
    /// </summary>
    public partial class RCCP_PhotoMode
    {
        partial void EndCrashShot()
        {
            // A shot or its ease back to normal time gives the time scale back before photo mode keeps it.
            if (RCCP_CrashCamera.IsActive || RCCP_CrashCamera.OwnsTimeNow)
                RCCP_CrashCamera.Instance.EndSequenceImmediate();
        }
    }
}
