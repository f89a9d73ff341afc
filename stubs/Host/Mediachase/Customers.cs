/*
 * Stand-in for the host's customer contacts (Mediachase.Commerce.Customers): the seeded contacts and a
 * search by name or email pattern.
 */
namespace Mediachase.Commerce.Customers;

public class CustomerContact
{
    public Guid? PrimaryKeyId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }

    public string? FullName => $"{FirstName} {LastName}".Trim();
}

public class CustomerContext
{
    private List<CustomerContact> _contacts = [];

    public static CustomerContext Current { get; } = new();

    public void Seed(IEnumerable<CustomerContact> contacts) => _contacts = [.. contacts];

    /// <summary>Contacts whose name or email contains the pattern, ignoring case.</summary>
    public IEnumerable<CustomerContact> GetContactsByPattern(string pattern) =>
        _contacts.Where(c => new[] { c.FullName, c.Email }.Any(v => v?.Contains(pattern, StringComparison.OrdinalIgnoreCase) == true));
}
