/*
 * Immutable description of one display: its name, whether it is the primary one, and its full
 * bounds and work area as WPF Rect values, all set once in the constructor.
 */
namespace ConnectivitySender.Tools
{
	class Screen
	{
		private string name;
		private bool isPrimary;
		private System.Windows.Rect bounds;
		private System.Windows.Rect workArea;


		public Screen(string n, bool p, System.Windows.Rect b, System.Windows.Rect w)
		{
			this.name = n;
			this.isPrimary = p;
			this.bounds = b;
			this.workArea = w;
		}


		public string Name { get => name; }

		public bool IsPrimary { get => isPrimary; }

		public System.Windows.Rect Bounds { get => bounds; }

		public System.Windows.Rect WorkingArea { get => workArea; }
	}
}
