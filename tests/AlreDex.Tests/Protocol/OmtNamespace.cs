// Placeholder only: lets `using libomtnet;` in ScoreboardProtocolService.2.cs compile in the tests
// until the OMT stand-in lands (the lead drops this file then).
namespace libomtnet { internal static class OmtNamespacePlaceholder { } }
