// Stand-in sample program (stubs/repos).
System.Console.WriteLine("ZenraNor Client");
