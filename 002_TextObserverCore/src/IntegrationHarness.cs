namespace TextObserver.Core
{
    /// <summary>
    /// Console-runnable integration flow for verification without a GUI.
    /// </summary>
    /// <remarks>
    /// Runs the full pipeline end-to-end with a deterministic <see cref="FakeTreeTaggerService"/>:
    /// cut-header → clean → tokenize → tag → inject, exercising the real data paths
    /// (<see cref="CleanCorpus"/>, <see cref="Tokenizer"/>, <see cref="TreeTaggerProcessor"/>,
    /// <see cref="XMLTags"/>) with no UI involvement.
    /// </remarks>
    public static class IntegrationHarness
    {
        /// <summary>
        /// Runs the fake-TreeTagger manual flow in <paramref name="workDir"/> and returns the output file path.
        /// </summary>
        public static async Task<string> RunFakeTreeTaggerFlowAsync(string workDir)
        {
            // Every intermediate file lives in workDir, so rerunning the flow overwrites the
            // earlier outputs.
            Directory.CreateDirectory(workDir);
            string source = Path.Combine(workDir, "source.txt");
            string cleanFile = Path.Combine(workDir, "clean.tmp");
            string tokensFile = Path.Combine(workDir, "tokens.txt");
            string taggedFile = Path.Combine(workDir, "tagged.txt");
            string outFile = Path.Combine(workDir, "output.tagged.xml");

            // 1. A small French corpus with a header block to cut off.
            await File.WriteAllLinesAsync(source, new[]
            {
                "-------HEADER-------",
                "- translation: nobody",
                "-------HEADER-------",
                "Le chat aime la lune.",
                "Le chien mange la pomme et the.",
                "J'adore the blue sky!"
            }, System.Text.Encoding.UTF8);

            // 2. Cut header and clean characters.
            string cut = Path.Combine(workDir, "cut.tmp");
            // The header marker passed here must match the literal lines written into the source
            // file above.
            CleanCorpus.CutHeader(source, cut, "-------HEADER-------", "iso-8859-1");
            string cleaned = Path.Combine(workDir, "cleaned.tmp");
            // The cleaning stages run in this fixed order, and each one reads the file the
            // previous stage wrote. CutHeader and TagSentences each write a new file; TreatCorpus
            // and Before both work on the cleaned file.
            CleanCorpus.TagSentences(cut, cleaned, "iso-8859-1");
            var cleaner = new CorpusCleaner();
            cleaner.TreatCorpus(new FileInfo(cleaned), "iso-8859-1");
            cleaner.Before(new FileInfo(cleaned), "iso-8859-1");

            // 3. Fusion header, then tokenize to one token per line.
            CleanCorpus.FusionHeader(cleaned, cleanFile, "iso-8859-1");
            // Tokenizing reads and writes UTF-8, while the stages above are given iso-8859-1.
            Tokenizer.TokenizeFile(cleanFile, tokensFile, System.Text.Encoding.UTF8);

            // 4. Tag with the deterministic fake backend.
            var fake = new FakeTreeTaggerService("N");
            // The fake tagger gives every token the tag "N", so the output can be predicted from
            // run to run.
            await fake.TagFileAsync(tokensFile, taggedFile, TreeTaggerLanguage.French);

            // 5. Process unknown English words.
            var processor = new TreeTaggerProcessor(fake);
            // The processor takes the same fake backend, so re-tagging unknown words stays
            // predictable too.
            await processor.ProcessUnknownsAsync(taggedFile, TreeTaggerLanguage.French);

            // 6. Unsplit — header preserved, document wrapped, word tags injected.
            XMLTags.DoTagging(taggedFile, outFile);

            // This is the only success check; the content of the output file is not inspected.
            if (!File.Exists(outFile)) throw new InvalidOperationException("Pipeline produced no output.");
            return outFile;
        }
    }
}
