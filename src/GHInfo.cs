namespace Lannoro
{
    using System;
    using Grasshopper.Kernel;

    public class GHInfo : GH_AssemblyInfo
    {
        public override string Name => "Lannoro";

//Return a short string describing the purpose of this GHA library.
public override string Description => "Lannoro – GIS and geometry toolkit for Grasshopper";

/// <summary>
/// This GUID identifies the assembly to Grasshopper and must stay unchanged across builds.
/// </summary>
public override Guid Id => new Guid("943AB792-DCAC-4352-AFA6-F3CF32F4C189");

//Return a string identifying you or your company.
public override string AuthorName => "Lannoro";

//Return a string representing your preferred contact details.
public override string AuthorContact => "contact@plugin.example";
    }
}
