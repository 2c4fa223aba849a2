namespace GALRALIX.CADCAM.Setup.Launcher.Enums
{
	/// <summary>
	/// Reason why the setup has been stopped
	/// </summary>
	public enum ErrorReason
	{
		/// <summary>
		/// Numbers are set explicitly, so reordering members never changes their values.
		/// </summary>
		StartedFromUNCPath = 0,
		InsufficientRights = 1,
		MissingWin10 = 2,
		UnsupportedOSVersion = 3,
		Windows7RTM = 4,
		PrerequisitesError = 5,
		VerificationError = 6,
		InstallSpaceShortage = 7,
		CacheSpaceShortage = 8
	}
}
