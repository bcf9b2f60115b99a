// Imported by AToWViewModel.cs; holds no types.
namespace Communication.Helpers { }
