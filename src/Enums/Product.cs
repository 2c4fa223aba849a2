namespace GALRALIX.CADCAM.Setup.Launcher.Enums
{
	/// <summary>
	/// Values count from zero in declaration order; unknown is last, so a default Product is CEREC,
	/// not unknown.
	/// </summary>
	public enum Product
	{
		/// <summary>
		/// The CEREC product
		/// </summary>
		CEREC,
		
		/// <summary>
		/// The CEREC ortho
		/// </summary>
		CERECOrtho,

		/// <summary>
		/// The CEREC connect
		/// </summary>
		Connect,

		/// <summary>
		/// The inLab product
		/// </summary>
		inLab,

		/// <summary>
		/// The inLab CAM product
		/// </summary>
		inLabCAM,

		/// <summary>
		/// The product has not been recognized yet
		/// </summary>
		unknown,
	}
}
