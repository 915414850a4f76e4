/* TelmeNex : saisie d'une cle privee (texte colle ou fichier .txt).
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TelmeNex
{
    public static class FenetreCle
    {
        /// <summary>Message WinForms pour un code de cle (jamais de detail
        /// technique, jamais de partie de la cle).</summary>
        public static string Message(string code)
        {
            // Unknown codes, key_format included, fall to the default text; key_scalar and
            // key_userid share one message.
            switch (code)
            {
                case "key_checksum": return "Un signe de la clé est faux ou manque. Recopie-la à nouveau.";
                case "key_version": return "Cette clé vient d'une version plus récente de Talranor. Mets à jour l'application.";
                case "key_scalar":
                case "key_userid": return "Cette clé est abîmée ou n'a pas été faite par Talranor.";
                case "key_token": return "TelmeNex attend ta clé privée (elle commence par KZ1-), pas un token d'export.";
                default: return "Ce texte n'est pas une clé privée Talranor. Une clé commence par KZ1- et compte 34 groupes de 4 signes.";
            }
        }

        /// <summary>Deux cases (colle / ouvrir un fichier .txt), Enter valide,
        /// Esc annule ; null si annule. Efface le presse-papier sur demande si
        /// le texte s'y retrouve. STA obligatoire pour les composants Windows.</summary>
        public static CleAnalysee Demander()
        {
            CleAnalysee resultat = null;
            // The form runs on a new thread while Demander waits on Join. resultat is set on that
            // thread before Join returns, so the caller reads the final value.
            var fil = new System.Threading.Thread(delegate ()
            {
                Application.EnableVisualStyles();
                using (var f = new Formulaire())
                {
                    f.ShowDialog();
                    resultat = f.Resultat;
                }
            });
            // The apartment state must be set before Start; the clipboard and the file dialog need
            // STA.
            fil.SetApartmentState(System.Threading.ApartmentState.STA);
            fil.Start();
            fil.Join();
            return resultat;
        }

        private sealed class Formulaire : Form
        {
            /// <summary>
            /// Stays null unless Valider parses a key; cancelling or closing the window leaves it
            /// null.
            /// </summary>
            public CleAnalysee Resultat;
            private readonly TextBox zone = new TextBox();
            private readonly Label erreur = new Label();

            public Formulaire()
            {
                Text = "TelmeNex : se connecter avec ma clé privée";
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                TopMost = true;
                ClientSize = new Size(560, 300);
                var avis = new Label
                {
                    Left = 16,
                    Top = 14,
                    Width = 528,
                    Height = 56,
                    Text = "Colle ta clé privée Talranor (elle commence par KZ1-) ou ouvre le fichier où tu l'as enregistrée. La clé est lue ici, hors du navigateur : elle n'est pas gardée, seuls des secrets dérivés restent sur ce PC, chiffrés pour ta session Windows."
                };
                zone.Left = 16;
                zone.Top = 78;
                zone.Width = 528;
                zone.Height = 100;
                zone.Multiline = true;
                // With AcceptsReturn false, Enter in the box triggers AcceptButton (Se connecter)
                // instead of adding a new line.
                zone.AcceptsReturn = false;
                zone.ScrollBars = ScrollBars.Vertical;
                zone.Font = new Font(FontFamily.GenericMonospace, 9f);
                // Limits typing to the length Analyser accepts.
                zone.MaxLength = ClePrivee.TexteMax;
                erreur.Left = 16;
                erreur.Top = 186;
                erreur.Width = 528;
                erreur.Height = 40;
                erreur.ForeColor = Color.Firebrick;
                var coller = new Button { Left = 16, Top = 236, Width = 90, Height = 32, Text = "Coller" };
                var ouvrir = new Button { Left = 112, Top = 236, Width = 150, Height = 32, Text = "Ouvrir un fichier…" };
                var valider = new Button { Left = 380, Top = 236, Width = 92, Height = 32, Text = "Se connecter" };
                // Its DialogResult closes the modal form without setting Resultat.
                var annuler = new Button { Left = 476, Top = 236, Width = 68, Height = 32, Text = "Annuler", DialogResult = DialogResult.Cancel };
                coller.Click += delegate
                {
                    // Replaces the box content; the length is enforced later by Analyser.
                    if (Clipboard.ContainsText()) zone.Text = Clipboard.GetText();
                };
                ouvrir.Click += delegate { Fichier(); };
                valider.Click += delegate { Valider(zone.Text, null); };
                AcceptButton = valider;
                CancelButton = annuler;
                Controls.AddRange(new Control[] { avis, zone, erreur, coller, ouvrir, valider, annuler });
            }

            private void Fichier()
            {
                using (var dlg = new OpenFileDialog
                {
                    Title = "Fichier de la clé privée",
                    Filter = "Texte (*.txt)|*.txt|Tous les fichiers|*.*"
                })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        var fi = new FileInfo(dlg.FileName);
                        // Files over 1027 bytes are refused before reading, the same bound
                        // AnalyserOctets applies.
                        if (fi.Length > 1027)
                        {
                            erreur.Text = Message("key_format");
                            return;
                        }
                        // Parse errors are handled inside Valider; only read failures reach the
                        // catches below.
                        Valider(null, File.ReadAllBytes(dlg.FileName));
                    }
                    catch (IOException)
                    {
                        erreur.Text = "Ce fichier ne peut pas être lu.";
                    }
                    catch (UnauthorizedAccessException)
                    {
                        erreur.Text = "Ce fichier ne peut pas être lu.";
                    }
                }
            }

            /// <summary>
            /// Exactly one source is used: octets when non-null, otherwise texte.
            /// </summary>
            private void Valider(string texte, byte[] octets)
            {
                try
                {
                    // The userId check is on; any ErreurCle jumps to the outer catch and leaves
                    // the form open.
                    Resultat = octets != null ? ClePrivee.AnalyserOctets(octets, true)
                                              : ClePrivee.Analyser(texte, true);
                    // Removes the key from the box once it has parsed.
                    zone.Text = "";
                    try
                    {
                        // Clipboard text that is not a valid key raises ErreurCle, and a clipboard
                        // that cannot be opened raises ExternalException. Both are swallowed by
                        // the empty catches, so sign-in still completes.
                        if (Clipboard.ContainsText())
                        {
                            // Parsed without the userId check, only to compare its Dh with the
                            // accepted key; the question is asked only when they match.
                            CleAnalysee dans = ClePrivee.Analyser(Clipboard.GetText(), false);
                            bool meme = true;
                            // All 32 bytes are compared; a single difference makes meme false.
                            for (int i = 0; i < 32; i++) meme &= dans.Dh[i] == Resultat.Dh[i];
                            dans.Effacer();
                            if (meme && MessageBox.Show(this,
                                "Ta clé est encore dans le presse-papier. Le vider maintenant ?",
                                "TelmeNex", MessageBoxButtons.YesNo,
                                MessageBoxIcon.Question) == DialogResult.Yes)
                                Clipboard.Clear();
                        }
                    }
                    catch (ErreurCle) { }
                    catch (ExternalException) { }
                    // Setting DialogResult ends ShowDialog in Demander, which then reads Resultat.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (ErreurCle e)
                {
                    // Only the mapped message is shown, never the key or details of the exception.
                    erreur.Text = Message(e.Code);
                    // Makes sure a failed attempt leaves no result for Demander.
                    Resultat = null;
                }
            }
        }
    }
}
