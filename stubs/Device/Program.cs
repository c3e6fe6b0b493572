// The start: hands a new MainActivity to the stand-in device, as a phone's launcher would.
new Android.App.Device(System.Console.Out, System.Environment.GetEnvironmentVariable("DEVICE_DIR") ?? "device").Run(new ScrExtDroid.MainActivity(), System.Console.In);
