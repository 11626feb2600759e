namespace std {

	/// <summary>
	/// Native types that the C++/CLI assembly held only by pointer; managed code never looks
	/// inside them.
	/// </summary>
	// The checkout-state map.
	internal struct bf {}

	// The C runtime FILE that the log is written through.
	internal struct be {}
}
