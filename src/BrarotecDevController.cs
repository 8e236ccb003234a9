/*
 * A Module subclass whose only member is an injected legacy web module.
 */
using UnityEngine;
using Melvezo;

public class BrarotecDevController : Module
{
    [Injection]
    Melvezo.Legacy.WebModule webModule;

}
