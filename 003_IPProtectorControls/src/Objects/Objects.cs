namespace IPProtectorControls.Objects
{
	/// <summary>
	/// Raised by a Feature with itself as the sender.
	/// </summary>
	public delegate void FeaturePropertyEventHandler(object sender);
}
