using SpringCard.LibCs;
using SpringCard.SpringCore.Direct;


namespace SpringCoreDirectCli
{
    partial class Program : SpringCoreProgram
    {
    }

}
