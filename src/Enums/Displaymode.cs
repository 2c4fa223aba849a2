namespace GALRALIX.CADCAM.Setup.Launcher.Enums
{
	/// <summary>
	/// full is 0, so a default Displaymode value is full.
	/// </summary>
	public enum Displaymode
	{
		full,
		passive,
		quiet
	}
}
