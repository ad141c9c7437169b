/*
 * Declares an empty public class Class1, with no fields or methods, in the providers namespace.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using Allalin.Core;

namespace Allalin.Providers;

public class Class1 { }
