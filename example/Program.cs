// Prints the calling number decoded from the WAV or raw PCM file given as the argument.
System.Console.WriteLine(new CalreVio.FskDetection().Detect(args[0]));
