/*
 * Thrown when the signed-in user lacks the access a read or write of commerce content needs. Tools
 * turn it into a 403 refusal.
 */
namespace Dalnonix.Commerce.Opal.Core.Security;

public class CommerceAccessDeniedException(string message) : Exception(message);
