/*
 * Two empty internal classes with no members or behavior.
 */
namespace vc.cppcli.modopts.e {

	internal class IsChar16_t {}

	internal class IsChar32_t {}
}
