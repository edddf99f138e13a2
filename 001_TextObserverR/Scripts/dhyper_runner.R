# Hypergeometric probability P(X = Q), X ~ hypergeometric(M successes, N failures, K drawn).
# Usage: Rscript dhyper_runner.R <Q> <M> <N> <K> <out.json>  (a decimal comma is accepted)
# Output: {"value": number}
args <- commandArgs(trailingOnly = TRUE)
if (length(args) < 5) { message("usage: dhyper_runner.R <Q> <M> <N> <K> <out.json>"); quit(status = 2) }
num <- function(s) suppressWarnings(as.numeric(sub(",", ".", gsub("\u2212", "-", s), fixed = TRUE)))
p <- vapply(args[1:4], num, 0)
value <- suppressWarnings(dhyper(p[1], p[2], p[3], p[4]))
if (!is.finite(value)) { message("DHYPER_INVALID_ARGS: ", paste(args[1:4], collapse = " ")); quit(status = 1) }
writeBin(charToRaw(sprintf("{\"value\":%.17g}", value)), args[5])
