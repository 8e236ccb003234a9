/*
 * Declares a Melvezo module with no members of its own.
 */
using UnityEngine;

public class LogoController : Melvezo.Module
{
}
