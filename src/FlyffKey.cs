/*
 * Declares two Base64 text constants, a modulus and an exponent, as compile-time strings that
 * other code in the launcher can read through a static class.
 */
namespace JalveNix.Launcher;

internal static class FlyffKey
{
    public const string Modulus = "sSDkszLkch17DZTcH2iamASJ6MfpkrRdPhKZrvkU914rZvaC7jGL11N12o4awpdxIZmJqNkBNYqsg9PyBBy7BpfkvMJAQBnpRrokmXJdx+n0djV/aLU5WJm2wHtFkE+slqRw+OV7J6LdS5vDHuKYKeY865UsjcYYzAla8cTJUN1ecvrTKl2rxBMb9kSWMtuTtOIbEM0qKkIeL3hGx1GFSU7+pxpLxBUrJRYGIMYdNYyNBAiBGrk5icRnGvR7Ylk0kQUUAHg9yvEGvRObXjMIgB5VvWQwtvU65iXpX6rVpQJpZdkC5PNEPE8hbfgf2A4YMIoGYSFYgWxbJTtEDNCjnQ==";
    public const string Exponent = "AQAB";
}
