using Xunit;

namespace PeldeVo.Core.Tests
{
    /// <summary>
    /// Tests that start games or hold process-wide state (client-limit slots, GameLauncher and
    /// CheatGuard statics) run one at a time.
    /// </summary>
    [CollectionDefinition("Processes")]
    public class ProcessesCollection
    {
    }
}
