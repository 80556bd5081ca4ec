/*
 * Runs the host for six seconds with diagnostic logging and checks the startup lines for one star,
 * three reflectors, the Sun as star and the Mun as Kerbin's cloud source.
 */
using Xunit;

namespace MunGlow.Tests
{
	public class FlightStartTests
	{
		[Fact]
		public void FlightSceneStartsMunGlowAndLightsTheNightFromTheMun()
		{
			HostRun run = new HostRun("MUN_GLOW\n{\n\tdiagnosticLogging = true\n}\n");
			string log = run.Play("seconds 6");
			Assert.Contains("[MunGlow.Auto] MunGlow 1.0.0.0; 1 stars, 3 reflectors", log);
			Assert.Contains("[MunGlow.Auto] star=Sun; ", log);
			Assert.Contains("[MunGlow.Capabilities] schema=1; ", log);
			Assert.Contains("[MunGlow.Auto] Kerbin | stars 1 | enhanced discs 2 | cloud source Mun | ", log);
		}
	}
}
