/*
 * Maps a sender name to a fixed background color and text color, so one name always gets the same
 * pair. Both lookups reduce a byte sum of the name modulo the palette length; because the palettes
 * are the same length, a name takes the same slot in each, and blank names take slot 0.
 */
using System.Windows.Media;

namespace ConnectivitySender {
	class SenderColor {
		static private Color[] colorList = new Color[] {
			(Color)ColorConverter.ConvertFromString("#922aa5"),
			(Color)ColorConverter.ConvertFromString("#dc2228"),
			(Color)ColorConverter.ConvertFromString("#f0ae10"),
			(Color)ColorConverter.ConvertFromString("#1277de"),
			(Color)ColorConverter.ConvertFromString("#21b7cd"),
			(Color)ColorConverter.ConvertFromString("#5c6bc0"),
			(Color)ColorConverter.ConvertFromString("#389337"),
			(Color)ColorConverter.ConvertFromString("#00897b"),
			(Color)ColorConverter.ConvertFromString("#9e9d24"),
			(Color)ColorConverter.ConvertFromString("#6d4c41"),
		};

		/// <summary>
		/// Holds the same count as colorList, so a name's text color sits at the same index as its
		/// background color.
		/// </summary>
		static private Color[] textColorList = new Color[] {
			(Color)ColorConverter.ConvertFromString("#c440db"),
			(Color)ColorConverter.ConvertFromString("#f23a40"),
			(Color)ColorConverter.ConvertFromString("#f0ae10"),
			(Color)ColorConverter.ConvertFromString("#208cf7"),
			(Color)ColorConverter.ConvertFromString("#0dbed9"),
			(Color)ColorConverter.ConvertFromString("#6f84fc"),
			(Color)ColorConverter.ConvertFromString("#46c244"),
			(Color)ColorConverter.ConvertFromString("#00c2ae"),
			(Color)ColorConverter.ConvertFromString("#9e9d24"),
			(Color)ColorConverter.ConvertFromString("#c46c4f"),
		};

		static int GetHashCode(string str) {
			if (string.IsNullOrWhiteSpace(str)) { return 0; }
			byte[] buf = new System.Text.UTF8Encoding(false, false).GetBytes(str);
			int h = 1;
			int ret = 0;
			// With h fixed at 1 this is a plain byte sum: "AB" gives 65 + 66 = 131, and 131 % 10
			// picks index 1.
			foreach (var c in buf) {
				ret += c * h;
			}
			return System.Math.Abs(ret);
		}


		static public Color GetColor(string senderName) {
			int index = GetHashCode(senderName);
			index %= colorList.GetLength(0);
			return colorList[index];
		}

		static public Color GetTextColor(string senderName) {
			int index = GetHashCode(senderName);
			index %= textColorList.GetLength(0);
			return textColorList[index];
		}
	}
}
