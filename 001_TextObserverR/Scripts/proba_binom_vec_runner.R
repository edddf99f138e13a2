# Binomial probability for each form i: P(Inf <= X <= S), X ~ binomial(size = Cfs[i], prob = Ings[i] / Cfs[i]).
# Usage: Rscript proba_binom_vec_runner.R <Inf> <S> <ings csv> <cfs csv> <out.json>
# Output: {"values": [...]} one per form (0 where Cfs[i] is 0).
args <- commandArgs(trailingOnly = TRUE)
if (length(args) < 5) { message("usage: proba_binom_vec_runner.R <Inf> <S> <ings> <cfs> <out.json>"); quit(status = 2) }
vec <- function(s) if (nzchar(s)) as.numeric(strsplit(s, ",", fixed = TRUE)[[1]]) else numeric(0)
lo <- as.numeric(args[1]); hi <- as.numeric(args[2]); ings <- vec(args[3]); cfs <- vec(args[4])
if (length(ings) != length(cfs)) { message("PROBA_BINOM_LENGTHS: ", length(ings), " counts, ", length(cfs), " frequencies"); quit(status = 1) }
v <- suppressWarnings(pbinom(hi, cfs, ings / cfs) - pbinom(lo - 1, cfs, ings / cfs))
v[!is.finite(v)] <- 0
writeBin(charToRaw(paste0("{\"values\":[", paste(sprintf("%.17g", v), collapse = ","), "]}")), args[5])
