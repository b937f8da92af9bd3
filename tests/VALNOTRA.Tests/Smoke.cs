namespace VALNOTRA.Tests;
