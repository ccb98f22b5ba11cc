#!/usr/bin/env bash
# Writes a labelled folder of sample mails for SpamCheck --train: <dir>/spam/NN.eml and <dir>/ham/NN.eml
# (32 each, enough for BayesSpamModel.MinSamplesPerClass). Usage: make-samples.sh <dir>
set -eu
dir=${1:?usage: make-samples.sh <dir>}
mkdir -p "$dir/spam" "$dir/ham"
spam_subj=("Claim your prize now" "Your account has been suspended" "Limited time offer: 90% off" "You won a gift card"
  "Crypto profit guaranteed" "Urgent: verify your payment" "Cheap meds, no prescription" "Congratulations, you have been selected")
spam_body=("Click http://promo-deals.top/claim to collect your free reward before it expires."
  "Confirm your password at http://secure-login.click/verify or your account will be closed today."
  "Act now! Double your bitcoin in 24 hours, risk free: http://coin-boost.xyz/start"
  "Exclusive winner notice. Send your card number to receive the cash bonus."
  "Lowest prices online, huge discount, order now at http://pharma-shop.icu/buy"
  "Your parcel is waiting. Pay the delivery fee at http://post-track.top/pay")
ham_subj=("Minutes from Monday meeting" "Build 1024 passed" "Lunch on Thursday?" "Invoice for November attached"
  "Release schedule update" "Code review for the parser change" "Holiday rota" "Question about the report")
ham_body=("Hi, here are the notes from the meeting. Please check the action items assigned to you."
  "The nightly build finished without errors; the test results are at https://ci.example.com/builds/latest"
  "Shall we try the new noodle place near the station? Noon works for me."
  "Please find the invoice attached. Payment terms are thirty days as agreed in the contract."
  "We moved the release to the second week of January so the translation can be finished."
  "I left a few comments on the pull request at https://github.com/example/cupper/pull/45 about error handling.")
for i in $(seq -w 1 32); do
  n=$((10#$i))
  printf 'From: "Offers %s" <deals%s@promo-mail.top>\r\nTo: taro@example.jp\r\nSubject: %s\r\nMessage-ID: <s%s@promo-mail.top>\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n%s\r\n%s\r\n' \
    "$n" "$n" "${spam_subj[n % 8]}" "$n" "${spam_body[n % 6]}" "${spam_body[(n * 5 + 1) % 6]}" > "$dir/spam/$i.eml"
  printf 'From: "Colleague %s" <member%s@example.com>\r\nTo: taro@example.jp\r\nSubject: %s\r\nMessage-ID: <h%s@example.com>\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nHello Taro,\r\n%s\r\n%s\r\nBest regards\r\n' \
    "$n" "$n" "${ham_subj[n % 8]}" "$n" "${ham_body[n % 6]}" "${ham_body[(n * 5 + 1) % 6]}" > "$dir/ham/$i.eml"
done
echo "wrote $dir/spam and $dir/ham"
