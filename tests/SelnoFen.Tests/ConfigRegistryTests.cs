/*
 * Runs ConfigRegistry against the current user's registry; under Mono that registry is kept in
 * files, so these tests work on Linux too. The tests share one key, so they stay in one class,
 * where xunit runs them one at a time.
 */
using Xunit;

namespace SelnoFen.Tests
{
    public class ConfigRegistryTests
    {
        [Fact]
        public void SalvarECarregarDevolvemTodasAsOpcoes()
        {
            var salvo = new ConfigRegistry.Dados
            {
                ModoJanela = true,
                Conta      = "jogador1",
                Resolucao  = 3,
                Som        = false,
                Musica     = false,
                Volume     = 7,
                Idioma     = "Eng"
            };
            ConfigRegistry.Salvar(salvo);

            var lido = ConfigRegistry.Carregar();
            Assert.True(lido.ModoJanela);
            Assert.Equal("jogador1", lido.Conta);
            Assert.Equal(3, lido.Resolucao);
            Assert.False(lido.Som);
            Assert.False(lido.Musica);
            Assert.Equal(7, lido.Volume);
            Assert.Equal("Eng", lido.Idioma);
            Assert.Equal("Eng", ConfigRegistry.CarregarLanguage());
        }

        [Fact]
        public void VolumeForaDaFaixaFicaNosLimites()
        {
            ConfigRegistry.Salvar(new ConfigRegistry.Dados { Volume = 12 });
            Assert.Equal(ConfigRegistry.VolumeMax, ConfigRegistry.Carregar().Volume);

            ConfigRegistry.Salvar(new ConfigRegistry.Dados { Volume = -3 });
            Assert.Equal(ConfigRegistry.VolumeMin, ConfigRegistry.Carregar().Volume);
        }

        [Fact]
        public void ResolucaoForaDaListaUsaOPadrao()
        {
            Assert.Equal("640x480", ConfigRegistry.NomeResolucao(10));
            Assert.Equal("1024x768", ConfigRegistry.NomeResolucao(2));
            Assert.Equal(1, ConfigRegistry.IndiceResolucao("123x456"));
            Assert.Equal(2, ConfigRegistry.IndiceResolucao("1024x768"));
        }
    }
}
