/*
 * Holds three GUID strings as compile-time constants, so attribute arguments can use them, and
 * parses the command-set string once into a read-only Guid.
 */
namespace SyvaVik.VSPackageTupleVis
{
    using System;

    static class GuidList
    {
        public const string guidVSPackageTupleVisPkgString = "ceeff1bf-1aa4-493e-947b-db39ca298a5d";
        public const string guidVSPackageTupleVisCmdSetString = "00d6845a-c56a-4b6e-9817-5314cc241797";
        public const string guidToolWindowPersistanceString = "769b33ba-7e38-4134-a08e-77be3bf524e9";
        public static readonly Guid guidVSPackageTupleVisCmdSet = new Guid(guidVSPackageTupleVisCmdSetString);
    };
}
