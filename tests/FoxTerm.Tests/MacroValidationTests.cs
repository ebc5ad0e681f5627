namespace FoxTerm.Tests;

public class MacroValidationTests
{
}
