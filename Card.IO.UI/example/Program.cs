// Sets the card scanner's colours through Card.IO.UI.Appearance, reads them back and prints them
// with the button background each button style gets.
using System;
using Card.IO.UI;

Appearance.ButtonPrimaryNormalColor = unchecked((int)0xFF1E88E5);
Appearance.ButtonSecondaryNormalColor = unchecked((int)0xFF757575);
Appearance.TextColorLabel = unchecked((int)0xFFFFFFFF);

Console.WriteLine("ButtonPrimaryNormalColor   #" + Appearance.ButtonPrimaryNormalColor.ToString("X8"));
Console.WriteLine("ButtonSecondaryNormalColor #" + Appearance.ButtonSecondaryNormalColor.ToString("X8"));
Console.WriteLine("TextColorLabel             #" + Appearance.TextColorLabel.ToString("X8"));
var context = new Android.App.Application();
Console.WriteLine("ButtonBackgroundPrimary    " + Appearance.ButtonBackgroundPrimary(context));
Console.WriteLine("ButtonBackgroundSecondary  " + Appearance.ButtonBackgroundSecondary(context));
