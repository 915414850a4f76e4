/*
 * Asks the user for a one-time secret in a small modal window and returns it in normalised form,
 * or null when the user cancels or closes the window. Demander runs the form on its own STA thread
 * and waits for it, so the caller blocks until the dialog ends. The form only hands back text that
 * ClientChest.SecretNormalise accepts.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace TelmeNex {
    /// <summary>
    /// Boîte de saisie du secret B issu de l'application Talranor : 10 chiffres
    /// de 2 à 9 et lettres A à Z saisis sans O ni I.
    /// </summary>
    public static class FenetreSecret {
        public static string Demander() {
            string resultat = null;
            // Windows Forms dialogs need an STA thread, so the window runs on its own thread.
            // resultat is written there and read only after Join returns.
            var fil = new Thread(() => {
                Application.EnableVisualStyles();
                using (var f = new Formulaire()) {
                    f.ShowDialog();
                    resultat = f.Resultat;
                }
            });
            fil.SetApartmentState(ApartmentState.STA);
            fil.Start();
            fil.Join();
            return resultat;
        }

        private sealed class Formulaire : Form {
            /// <summary>
            /// Stays null unless validation succeeds, so Annuler or closing the window makes
            /// Demander return null.
            /// </summary>
            public string Resultat;
            private readonly TextBox zone = new TextBox();
            private readonly Label erreur = new Label();
            public Formulaire() {
                Text = "TelmeNex : relier ton Chest";
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false; MinimizeBox = false;
                TopMost = true; ClientSize = new Size(480, 190);

                var consigne = new Label {
                    Left = 16, Top = 14, Width = 448, Height = 62,
                    Text = "Dans l'application Talranor, ouvre « Relier TelmeNex » : elle affiche un secret de 10 signes (valable 2 minutes). Recopie-le ici. Il ne sert qu'une fois."
                };
                // Up to 24 characters may be typed, more than the 10 signs asked for. Typed
                // lower-case letters are turned into capitals.
                zone.Left = 16; zone.Top = 84; zone.Width = 448; zone.MaxLength = 24;
                zone.Font = new Font(FontFamily.GenericMonospace, 12f);
                zone.CharacterCasing = CharacterCasing.Upper;

                erreur.Left = 16; erreur.Top = 116; erreur.Width = 448; erreur.Height = 22;
                erreur.ForeColor = Color.Firebrick;

                var valider = new Button { Left = 290, Top = 146, Width = 96, Height = 30, Text = "Relier" };
                var annuler = new Button { Left = 392, Top = 146, Width = 72, Height = 30, Text = "Annuler", DialogResult = DialogResult.Cancel };
                valider.Click += (s, e) => {
                    // A null from SecretNormalise keeps the dialog open and shows the message.
                    // Otherwise the normalised value is kept, the box is cleared and the dialog
                    // closes with OK.
                    var n = ClientChest.SecretNormalise(zone.Text);
                    if (n == null) { erreur.Text = "Le secret compte 10 signes (chiffres de 2 à 9 et lettres, sans O ni I)."; return; }
                    Resultat = n; zone.Text = ""; DialogResult = DialogResult.OK; Close();
                };
                // Enter triggers Relier and Escape triggers Annuler.
                AcceptButton = valider; CancelButton = annuler;
                Controls.AddRange(new Control[] { consigne, zone, erreur, valider, annuler });
            }
        }
    }
}
