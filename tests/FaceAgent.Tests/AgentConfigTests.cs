/*
 * Saves an activated AgentConfig, checks that a load returns the same fields, then deletes it and
 * checks that a fresh load is not activated.
 */
using FaceAgent.Services;
using Xunit;

namespace FaceAgent.Tests
{
    /// <summary>
    /// Being in the Agente collection runs these tests serially with the agent tests, with the
    /// shared TestEnvironment fixture set up first.
    /// </summary>
    [Collection("Agente")]
    public class AgentConfigTests
    {
        [Fact]
        public void ConfigActivadaSeGuardaSeCargaYSeBorra()
        {
            new AgentConfig
            {
                PortalUrl = "http://localhost:1", AgentKey = "k", AgentId = "a1",
                EmpresaId = 7, EmpresaNombre = "Acme", PollIntervalSeconds = 4, Activated = true
            }.Save();

            var cargada = AgentConfig.Load();
            Assert.True(cargada.Activated);
            Assert.Equal("a1", cargada.AgentId);
            Assert.Equal(7, cargada.EmpresaId);
            Assert.Equal("Acme", cargada.EmpresaNombre);
            Assert.Equal(4, cargada.PollIntervalSeconds);

            AgentConfig.Delete();
            Assert.False(AgentConfig.Load().Activated);
        }
    }
}
