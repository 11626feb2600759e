namespace std {

	// Native types that the C++/CLI assembly held only by pointer; managed code never looks
	// inside them.

	/// <summary>
	/// The checkout-state map.
	/// </summary>
	internal struct map {}

	/// <summary>
	/// The C runtime FILE that the log is written through.
	/// </summary>
	internal struct FILE {}
}
