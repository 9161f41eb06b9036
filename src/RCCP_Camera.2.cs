namespace QualeVo
{
    /// <summary>
    /// The crash camera's part of the player camera: in CRASH mode the view is the crash camera's shot.
    /// </summary>
    public partial class RCCP_Camera
    {
        partial void CrashShot()
        {
            // The crash camera places its own transform on the shot and turns it toward the impact each frame.
            RCCP_CrashCamera crashCamera = RCCP_CrashCamera.Instance;
            targetFieldOfView = crashCamera.crashFOV;
            transform.SetPositionAndRotation(crashCamera.transform.position, crashCamera.transform.rotation);
        }
    }
}
