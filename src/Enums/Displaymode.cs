namespace GALRALIX.CADCAM.Setup.Launcher.Enums
{
	/// <summary>
	/// normal is 0, so a default Displaymode value is normal.
	/// </summary>
	public enum Displaymode
	{
		normal,
		passive,
		quiet
	}
}
