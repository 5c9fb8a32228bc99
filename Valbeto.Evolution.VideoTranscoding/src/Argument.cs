/*
 * Formats one key/value pair as a dash-prefixed text fragment.
 */
using System.Linq;

namespace Valbeto.Evolution.VideoTranscoding
{
	internal class Argument
	{
		public string Key { get; set; }
		public object Value { get; set; }

		public override string ToString()
		{
			// Key "i", Value 5 gives "-i 5 "; an empty key gives "5 ".
			return string.Concat((string.IsNullOrEmpty(Key) ? string.Empty : string.Format("-{0} ", Key)), Value, " ");
		}
	}
}
