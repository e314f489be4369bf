using System;
using System.Windows.Forms;

namespace CaldaVan {

    static class Program {

        /// <summary>
        /// the start of the EV connection assistant
        /// </summary>
        [STAThread]
        static void Main() {
            Application.Run(new EvConnAss());
        }
    }
}
