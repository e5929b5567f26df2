namespace P2Pc.gui
{
	/// <summary>
	/// Method pointer in order to update list of peers...
	/// Slightly different from handlers we handed above, as those are managed by the GUI toolkit
	/// The current one is used because the protocol, that handles the valid responses comes
	/// over here and not the GUI/the mainwindow
	/// </summary>
	public delegate void DPeerListUpdateMethod();
}
