/*
 * Reads and writes the game's options under a current-user registry key, converting between the
 * registry's DWORD and string values and a Dados object. Carregar keeps the Dados defaults for
 * anything missing and clamps the volume. Salvar writes every field back, creating the key if
 * needed. CarregarLanguage reads only the language. Resolution is stored as an index into a fixed
 * list, and the last three methods convert between those indices and the names.
 */
using System;
using Microsoft.Win32;

namespace SelnoFen
{
    /// <summary>
    /// Leitura/escrita das configurações do jogo no registro
    /// HKCU\Software\Webzen\Mu\Config — mesmas chaves que o config.exe
    /// original usa (ID, Account, Resolution, WindowMode, SoundOnOff etc).
    /// </summary>
    public static class ConfigRegistry
    {
        private const string RegPath = @"Software\Webzen\Mu\Config";

        public const int VolumeMin = 0;
        public const int VolumeMax = 9;

        public class Dados
        {
            public bool   ModoJanela = false;   // 0 = full(tela cheia) | 1 = janela
            public string Conta      = "";
            public int    Resolucao  = 1;       // índice em ListaResolucoes()
            public bool   Som        = true;
            public bool   Musica     = true;
            public int    Volume     = 5;       // 0..9
            public string Idioma     = "Por";
        }

        /// <summary>Lê todas as configurações do registro.</summary>
        public static Dados Carregar()
        {
            // Starts from the Dados defaults, so a missing key returns them unchanged.
            var d = new Dados();
            using (var key = Registry.CurrentUser.OpenSubKey(RegPath))
            {
                if (key == null) return d;

                // ID wins; Account is read only when ID is missing or empty. Salvar writes the
                // same account under both names.
                d.Conta      = Convert.ToString(key.GetValue("ID", ""));
                if (string.IsNullOrEmpty(d.Conta))
                    d.Conta = Convert.ToString(key.GetValue("Account", ""));

                // The stored index is not range-checked here; NomeResolucao falls back to the
                // first entry for an index outside the list.
                d.Resolucao  = LerInt(key, "Resolution", 1);
                d.ModoJanela = LerInt(key, "WindowMode", 0) == 1;
                d.Som        = LerInt(key, "SoundOnOff", 1) == 1;
                d.Musica     = LerInt(key, "MusicOnOff", 1) == 1;
                // A stored volume outside 0..9 is pulled into range, for example 12 becomes 9 and
                // -3 becomes 0.
                d.Volume     = Clamp(LerInt(key, "VolumeLevel", 5), VolumeMin, VolumeMax);

                var lang = Convert.ToString(key.GetValue("LangSelection", ""));
                if (!string.IsNullOrEmpty(lang)) d.Idioma = lang;
            }
            return d;
        }

        /// <summary>Salva todas as configurações no registro.</summary>
        public static void Salvar(Dados d)
        {
            // CreateSubKey opens the key or creates it, so saving also works when nothing has been
            // stored yet.
            using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
            {
                if (key == null)
                    throw new InvalidOperationException(
                        "Não foi possível abrir a chave do Registry para gravação.");

                key.SetValue("ID",          d.Conta ?? "",     RegistryValueKind.String);
                key.SetValue("Resolution",  d.Resolucao,       RegistryValueKind.DWord);
                key.SetValue("WindowMode",  d.ModoJanela ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("SoundOnOff",  d.Som ? 1 : 0,     RegistryValueKind.DWord);
                key.SetValue("MusicOnOff",  d.Musica ? 1 : 0,  RegistryValueKind.DWord);
                key.SetValue("VolumeLevel", Clamp(d.Volume, VolumeMin, VolumeMax), RegistryValueKind.DWord);
                key.SetValue("LangSelection", d.Idioma ?? "Por", RegistryValueKind.String);

                // Compat: o launcher antigo às vezes lê "Account" em vez de "ID"
                key.SetValue("Account", d.Conta ?? "", RegistryValueKind.String);
            }
        }

        /// <summary>Lê só o idioma (usado antes de toda a UI carregar).</summary>
        public static string CarregarLanguage()
        {
            // Falls back to "Por" when the key or value is missing or empty, the same default
            // Carregar uses.
            using (var key = Registry.CurrentUser.OpenSubKey(RegPath))
            {
                if (key != null)
                {
                    var lang = Convert.ToString(key.GetValue("LangSelection", ""));
                    if (!string.IsNullOrEmpty(lang)) return lang;
                }
            }
            return "Por";
        }

        private static int LerInt(RegistryKey key, string nome, int padrao)
        {
            // Values may be stored as DWORD numbers or as text. Convert reads either form, and a
            // value that cannot be read as a number, such as "abc", yields padrao.
            object v = key.GetValue(nome);
            if (v == null) return padrao;
            try   { return Convert.ToInt32(v); }
            catch (Exception) { return int.TryParse(Convert.ToString(v), out int i) ? i : padrao; }
        }

        private static int Clamp(int v, int min, int max)
            => v < min ? min : (v > max ? max : v);

        // ============ Resoluções ============

        private static readonly string[] Resolucoes = new[]
        {
            "640x480",  "800x600",  "1024x768",  "1280x1024",
            "1366x768", "1440x900", "1600x900",  "1600x1280",
            "1680x1050","1920x1080"
        };

        /// <summary>
        /// Returns a copy, so callers cannot change the shared table whose order defines the stored
        /// indices.
        /// </summary>
        public static string[] ListaResolucoes() => (string[])Resolucoes.Clone();

        public static string NomeResolucao(int indice)
        {
            // An index outside the list, such as -1 or 10, gives the first entry.
            if (indice < 0 || indice >= Resolucoes.Length) return Resolucoes[0];
            return Resolucoes[indice];
        }

        public static int IndiceResolucao(string nome)
        {
            int idx = Array.IndexOf(Resolucoes, nome);
            // An unknown name gives index 1, the same index that Dados uses by default.
            return idx < 0 ? 1 : idx;
        }
    }
}
