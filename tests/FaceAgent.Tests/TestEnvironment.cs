using System;
using System.IO;
using Xunit;

namespace FaceAgent.Tests
{
    /// <summary>
    /// Antes del primer uso de AgentConfig: la carpeta de config apunta a una temporal
    /// (bajo Mono, LocalApplicationData sigue a XDG_DATA_HOME), nunca a la del usuario.
    /// </summary>
    public class TestEnvironment : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "faceagent-tests-" + Guid.NewGuid().ToString("N"));

        public TestEnvironment()
        {
            Directory.CreateDirectory(_dir);
            // This must run before the first AgentConfig use, or the config lands in the user's
            // real folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dir);
        }

        /// <summary>
        /// Recursive, so files the tests saved are removed too.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);
    }

    /// <summary>
    /// One TestEnvironment is created for all tests in the "Agente" collection.
    /// </summary>
    [CollectionDefinition("Agente")]
    public class AgenteCollection : ICollectionFixture<TestEnvironment> { }
}
