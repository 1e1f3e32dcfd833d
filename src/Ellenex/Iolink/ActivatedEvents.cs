/*
 * Decodes the low five bits of an event status byte into five flags and renders the set ones as
 * text.
 */
namespace Ellenex.Iolink
{
    public class ActivatedEvents
    {
        private bool[] activatedEvents = new bool[5];

        /// <summary>
        /// Bit i of b sets flag i and bits 5 to 7 are ignored, so 0x85 sets flags 0 and 2.
        /// </summary>
        public ActivatedEvents(byte b)
        {
            activatedEvents[0] = ((b & 1) != 0);
            activatedEvents[1] = ((b & 2) != 0);
            activatedEvents[2] = ((b & 4) != 0);
            activatedEvents[3] = ((b & 8) != 0);
            activatedEvents[4] = ((b & 16) != 0);
        }

        /// <summary>
        /// Returns an empty string when no flag is set; otherwise it lists names such as "E0 E2 ",
        /// each followed by a space.
        /// </summary>
        public override string ToString()
        {
            string s = "";

            for (int i = 0; i < activatedEvents.Length; i++)
            {
                if (activatedEvents[i])
                {
                    
                    s += "E" + i;
                    s += " ";
                }
            }
            return s;
        }
    }

}
