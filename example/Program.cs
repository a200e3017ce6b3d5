/*
 * Runs a package document creator from the command line, using the package id in the first
 * argument and an optional document id after it. It builds the document and prints the value hints
 * it reports. It then resolves those hints from hint=value arguments and prints the finished
 * document and the names of elements that could not be placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EapXmlRepository;

namespace EapXmlRepository.Example
{
    /// <summary>
    /// Creates a package's document: Program PackageId [DocumentId] [hint=value ...].
    /// A hint given twice is resolved with a list of strings.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: PackageId [DocumentId] [hint=value ...]");
                return 2;
            }

            var creator = new PackageDocumentCreator(args[0]);
            var hintArgs = args.Skip(1).ToList();
            // The second argument is a document id only when it has no '='; otherwise every
            // argument after the package id is a hint.
            if (hintArgs.Count > 0 && !hintArgs[0].Contains('='))
            {
                creator.CreateDocument(hintArgs[0]);
                hintArgs.RemoveAt(0);
            }
            else
            {
                creator.CreateDocument();
            }

            Console.WriteLine("Value hints:");
            foreach (KeyValuePair<string, ValueHint> hint in creator.GetValueHints())
            {
                Console.WriteLine("  " + hint.Key + " (" + hint.Value.HintType + ")");
            }

            var resolved = new Dictionary<string, ValueHint>();
            // Split('=', 2) keeps any later '=' inside the value, and an argument without '=' gets
            // an empty value; for example "a=1 a=2 b" groups into a with [1, 2] and b with [""].
            foreach (var given in hintArgs.Select(a => a.Split('=', 2)).GroupBy(a => a[0], a => a.Length > 1 ? a[1] : string.Empty))
            {
                List<string> values = given.ToList();
                // One value is passed as a plain string and repeats are passed as a List<string>,
                // so "a=1 a=2" resolves a to a list.
                resolved.Add(given.Key, new ValueHint(values.Count == 1 ? values[0] : values, null));
            }
            creator.ResolveAndFinalize(resolved);

            Console.WriteLine("Document:");
            Console.WriteLine(creator.CreatedDocumentString);
            Console.WriteLine("Failed elements: " + string.Join(", ", creator.GetFailedElementNames()));
            return 0;
        }
    }
}
