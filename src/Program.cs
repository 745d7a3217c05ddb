/*
 * Starts the register. It sets WinForms rendering and opens the local data. When no POS token is
 * stored, it shows activation and exits unless that returns OK. It then starts the Z, cloud sync
 * and LAN peer background services and runs the main window until it closes.
 */
using System;
using System.Windows.Forms;
using GalviNix.Legacy.Core;
using GalviNix.Legacy.Data;
using GalviNix.Legacy.Net;
using GalviNix.Legacy.Services;
using GalviNix.Legacy.UI;

namespace GalviNix.Legacy
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Db.Init();
            // Licence : sans token enregistré, la caisse doit être activée, sinon le programme s'arrête.
            if (string.IsNullOrEmpty(Config.PosToken))
                using (var activation = new ActivationForm())
                    if (activation.ShowDialog() != DialogResult.OK) return;
            ZService.StartAuto();
            SyncService.Start();
            PeerLan.Start();
            Application.Run(new MainForm());
        }
    }
}
