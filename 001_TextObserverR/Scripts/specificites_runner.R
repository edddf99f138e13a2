# Specificity scores of a lexical table (hypergeometric model): for form i in part j with f = count,
# F = form total, t = part total, T = grand total and X ~ hypergeometric(F, T - F, t):
# score = -log10 P(X >= f) when f >= F t / T (over-represented, positive), else log10 P(X <= f) (negative).
# Usage: Rscript specificites_runner.R <input table> <out.json>
# Input: the TSV export, or a table with ";", "|" or "," separators, "##" metadata lines, UTF-8/UTF-16/cp1252.
# Output: {"typeNames": [...], "formFrequencies": [...], "specificitesIndex": [[per part]...]} in file order.
args <- commandArgs(trailingOnly = TRUE)
if (length(args) < 2) { message("usage: specificites_runner.R <input> <out.json>"); quit(status = 2) }
options(warn = -1)

raw <- readBin(args[1], "raw", file.info(args[1])$size)
b <- as.integer(raw[seq_len(min(3, length(raw)))])
txt <- if (length(b) >= 3 && all(b == c(0xEF, 0xBB, 0xBF))) rawToChar(raw[-(1:3)]) else
  if (length(b) >= 2 && all(b[1:2] == c(0xFF, 0xFE))) iconv(list(raw[-(1:2)]), "UTF-16LE", "UTF-8") else
  if (length(b) >= 2 && all(b[1:2] == c(0xFE, 0xFF))) iconv(list(raw[-(1:2)]), "UTF-16BE", "UTF-8") else
  if (validUTF8(rawToChar(raw))) rawToChar(raw) else iconv(list(raw), "CP1252", "UTF-8")
Encoding(txt) <- "UTF-8"
lines <- strsplit(txt, "\r\n|\r|\n")[[1]]
lines <- lines[nzchar(trimws(lines))]
lines <- lines[cumsum(!startsWith(lines, "##")) > 0]

split <- function(l, sep) {
  f <- trimws(head(strsplit(paste0(l, sep, "x"), sep, fixed = TRUE)[[1]], -1))
  q <- nchar(f) >= 2 & startsWith(f, "\"") & endsWith(f, "\"")
  f[q] <- gsub("\"\"", "\"", substr(f[q], 2, nchar(f[q]) - 1), fixed = TRUE)
  f
}
ncols <- function(ls, sep) lengths(strsplit(paste0(ls, sep, "x"), sep, fixed = TRUE)) - 1
med <- function(x) sort(x)[length(x) %/% 2 + 1]
sample <- head(lines[!startsWith(lines, "#")], 24)
sep <- "\t"; best <- -1
for (cand in c("\t", ";", "|", ",")) {
  n <- ncols(sample, cand); m <- med(n)
  if (length(n) == 0 || m < 2) next
  score <- mean(n == m) * 100 + min(m, 50)
  if (score > best) { best <- score; sep <- cand }
}
header <- split(lines[1], sep)
cols <- if (length(sample) > 1 && med(ncols(sample[-1], sep)) == ncols(sample[1], sep) + 1) header else header[-1]
rows <- lapply(lines[-1], split, sep = sep)
rows <- rows[lengths(rows) >= 2]
labels <- vapply(rows, `[`, "", 1)
cell <- function(x) {
  v <- as.numeric(x)
  if (sep != ",") v[is.na(v)] <- as.numeric(sub(",", ".", x[is.na(v)], fixed = TRUE))
  v[is.na(v)] <- 0
  sign(v) * floor(abs(v) + 0.5)
}
mat <- matrix(0, length(rows), length(cols))
for (i in seq_along(rows)) { k <- min(length(cols), length(rows[[i]]) - 1); if (k > 0) mat[i, 1:k] <- cell(rows[[i]][2:(k + 1)]) }

F <- rowSums(mat); t <- colSums(mat); T <- sum(mat)
Fm <- matrix(F, nrow(mat), ncol(mat)); tm <- matrix(t, nrow(mat), ncol(mat), byrow = TRUE)
over <- mat >= Fm * tm / max(T, 1)
s <- ifelse(over,
  -phyper(mat - 1, Fm, T - Fm, tm, lower.tail = FALSE, log.p = TRUE) / log(10),
  phyper(mat, Fm, T - Fm, tm, log.p = TRUE) / log(10))
s[is.na(s)] <- 0
s <- pmin(pmax(s, -1e300), 1e300); s[s == 0] <- 0

esc <- function(x) gsub("[\001-\037]", " ", gsub("\"", "\\\"", gsub("\\", "\\\\", x, fixed = TRUE), fixed = TRUE))
jnum <- function(x) paste0("[", paste(sprintf("%.15g", x), collapse = ","), "]")
json <- paste0("{\"typeNames\":[", paste0("\"", esc(labels), "\"", collapse = ","), "],",
  "\"formFrequencies\":[", paste(sprintf("%.0f", F), collapse = ","), "],",
  "\"specificitesIndex\":[", paste(vapply(seq_len(nrow(s)), function(i) jnum(s[i, ]), ""), collapse = ","), "]}")
if (length(labels) == 0) json <- "{\"typeNames\":[],\"formFrequencies\":[],\"specificitesIndex\":[]}"
writeBin(charToRaw(enc2utf8(json)), args[2])
