// The tests reach the internal classes they test (SAML settings, endpoint addresses, helpers).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Security.Tests")]
