namespace GALRALIX.CADCAM.Setup.Launcher.Enums
{
	/// <summary>
	/// Reason why the update setup window was shown
	/// </summary>
	public enum UpdateReason
	{
		/// <summary>
		/// WindowsUpdateAgent is 0, hence the default value of UpdateReason.
		/// </summary>
		WindowsUpdateAgent = 0,
		Prerequisites = 1
	}
}
