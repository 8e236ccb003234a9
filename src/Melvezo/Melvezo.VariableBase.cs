/*
 * Defines VariableBase, an empty class with no fields or methods.
 */
namespace Melvezo {

public class VariableBase
{
	
}

}
